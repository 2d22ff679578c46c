/*
 * Reads and writes user activity rows in the log_users table over a Cassandra/Scylla session.
 * Besides the IRepository methods, it offers two client-scoped reads for syncing: one limited to
 * rows created after a given time, and one returning every row of a client. Delete throws
 * NotImplementedException.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class UserActivityLogScyllaDBRepo : IRepository<UserLog>
    {
        private readonly ISession _session;
        public UserActivityLogScyllaDBRepo(ISession session)
        {
            _session = session;
        }
        public void Delete(UserLog item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<UserLog> GetAll()
        {
            var mapper = new Mapper(_session);
            var result = mapper.Fetch<UserLog>("SELECT * FROM log_users");
            // AsQueryable only wraps the fetched rows, so any further LINQ runs in memory and not
            // on the server.
            return result.AsQueryable();
        }

        public UserLog GetObject(string id)
        {
            // A non-Guid id returns null before any query is sent.
            if (!Guid.TryParse(id, out var logID))
                return null;
            var mapper = new Mapper(_session);
            var result = mapper.FirstOrDefault<UserLog>("SELECT * FROM log_users WHERE log_id=?", logID);
            return result;
        }

        public void Insert(UserLog item)
        {
            try {
                var table = new Table<UserLog>(_session);
                var userLog = new UserLog
                {
                    LogID = item.LogID,
                    ClientID = item.ClientID,
                    UserID = item.UserID,
                    ModuleID = item.ModuleID,
                    MachineID = item.MachineID,
                    Action = item.Action,
                    CreatedOn = item.CreatedOn
                };
                table.Insert(userLog).Execute();
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        public void Update(UserLog item)
        {
            var table = new Table<UserLog>(_session);
            // Every listed column on the row whose LogID matches is overwritten with the input's
            // values; LogID itself serves only as the key.
            var statement = table.Where(u => u.LogID == item.LogID)
                .Select(u => new UserLog
                {
                    ClientID = item.ClientID,
                    UserID = item.UserID,
                    ModuleID = item.ModuleID,
                    MachineID = item.MachineID,
                    Action = item.Action,
                    CreatedOn = item.CreatedOn
                })
                .Update();
            statement.Execute();
        }



        public IEnumerable<UserLog> GetAllForSync(Guid clientID, DateTime lastSyncDate)
        {
            var mapper = new Mapper(_session);

            // The strict > comparison excludes rows created exactly at lastSyncDate, and ALLOW
            // FILTERING lets the server accept the filter even when it needs a scan.
            string cql = "SELECT * FROM log_users WHERE client_id = ? AND created_on > ? ALLOW FILTERING";
            var result = mapper.Fetch<UserLog>(cql, clientID, lastSyncDate);

            return result.AsQueryable();
        }

        public IEnumerable<UserLog> GetAllForSyncByClientID(Guid clientID)
        {
            var mapper = new Mapper(_session);
            // Same query as GetAllForSync but without the time bound, so every row of the client
            // is returned.
            string cql = "SELECT * FROM log_users WHERE client_id = ? ALLOW FILTERING";
            var result = mapper.Fetch<UserLog>(cql, clientID);
            return result.AsQueryable();
        }
    }
}
