/*
 * Records practical activity logs in the log_practicals table of ScyllaDB and reads them back for
 * synchronization. Single lookups and updates address a row by LogID. The two sync queries select
 * one client's rows with ALLOW FILTERING, and one of them keeps only rows created after a given
 * time. Reads use a per-call Mapper over the shared session, while Insert and Update build a LINQ
 * Table and block on Execute. Delete throws NotSupportedException.
 */
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using Cassandra;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using SylaTor.HubSynchronization.ScyllaDbModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class PracticalActivityLogScyllaDBRepo : IRepository<PracticalLog>
    {
        private readonly ISession _session;
        public PracticalActivityLogScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public void Delete(PracticalLog item)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<PracticalLog> GetAll()
        {
            var mapper = new Mapper(_session);
            var result = mapper.Fetch<PracticalLog>("SELECT * FROM log_practicals");
            return result.AsQueryable();
        }

        public PracticalLog GetObject(string id)
        {
            var mapper = new Mapper(_session);
            // Guid.Parse throws if id is not a GUID, and an unknown LogID returns null.
            var result = mapper.FirstOrDefault<PracticalLog>("SELECT * FROM log_practicals WHERE log_id=?", Guid.Parse(id));
            return result;
        }

        public void Insert(PracticalLog item)
        {
            
            try
            {
                var table = new Table<PracticalLog>(_session);
                // Copies every mapped field, LogID included, into a new object. An insert with an
                // existing LogID overwrites that log's columns.
                var obj = new PracticalLog
                {
                    LogID = item.LogID,
                    LoggedInUser = item.LoggedInUser,
                    PracticalUser = item.PracticalUser,
                    PracticalID = item.PracticalID,
                    PackageID = item.PackageID,
                    ClientID = item.ClientID,
                    MachineID = item.MachineID,
                    ModuleID= item.ModuleID,
                    StartTime = item.StartTime,
                    EndTime = item.EndTime,
                    Duration = item.Duration,
                    FormattedDuration = item.FormattedDuration,
                    CreatedOn = item.CreatedOn,
                };
                // The insert blocks with Execute, so write errors reach the catch block and are
                // rethrown.
                table.Insert(obj).Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(PracticalLog item)
        {

            var table = new Table<PracticalLog>(_session);
            // Every column except LogID is rewritten from the item, so each field takes whatever
            // value the item holds, even if it was never set.
            var cqlUpdate = table
                    .Where(p => p.LogID == item.LogID)
                    .Select(u => new PracticalLog
                    {
                        LoggedInUser = item.LoggedInUser,
                        PracticalUser = item.PracticalUser,
                        PracticalID = item.PracticalID,
                        PackageID = item.PackageID,
                        ClientID = item.ClientID,
                        MachineID = item.MachineID,
                        ModuleID = item.ModuleID,
                        StartTime = item.StartTime,
                        EndTime = item.EndTime,
                        Duration = item.Duration,
                        FormattedDuration = item.FormattedDuration,
                        CreatedOn = item.CreatedOn,
                    })
                    .Update();
            cqlUpdate.Execute();

        }

        public IEnumerable<PracticalLog> GetAllForSync(Guid clientID, DateTime lastSyncDate)
        {
            var mapper = new Mapper(_session);
            // ALLOW FILTERING lets ScyllaDB select by client_id and created_on by reading and
            // discarding rows that do not match. The time test is strictly greater, so with
            // lastSyncDate at 10:00 a row created at exactly 10:00 is skipped, while one created
            // at 10:00:01 is returned.
            string query = "SELECT * FROM log_practicals WHERE client_id = ? AND created_on > ? ALLOW FILTERING";
            var result = mapper.Fetch<PracticalLog>(query, clientID, lastSyncDate);
            return result.AsQueryable();
        }

        public IEnumerable<PracticalLog> GetAllForSyncByClientID(Guid clientID)
        {
            var mapper = new Mapper(_session);
            // Applies the same client filter with no time bound, so every log of the client comes
            // back on each call.
            string query = "SELECT * FROM log_practicals WHERE client_id = ? ALLOW FILTERING";
            var result = mapper.Fetch<PracticalLog>(query, clientID);
            return result.AsQueryable();
        }
    }
}
