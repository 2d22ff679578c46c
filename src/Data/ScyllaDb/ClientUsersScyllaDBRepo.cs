/*
 * Reads and writes client_users rows in ScyllaDB through the one ISession given to the
 * constructor. Reads build a Mapper on each call and run hand-written CQL. Insert and Update build
 * a LINQ Table<ClientUsers> over the same session and run the statement synchronously with
 * Execute. Delete throws NotSupportedException, so callers of IRepository<ClientUsers> can only
 * add, change or read rows.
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
    public class ClientUsersScyllaDBRepo : IRepository<ClientUsers>
    {
        /// <summary>
        /// Every method shares this session and builds its own Mapper or Table over it, so the
        /// class holds no other state.
        /// </summary>
        private readonly ISession _session;
        public ClientUsersScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public void Delete(ClientUsers item)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<ClientUsers> GetAll()
        {
            var mapper = new Mapper(_session);
            var result = mapper.Fetch<ClientUsers>("SELECT * FROM client_users");
            return result.AsQueryable();
        }

        public ClientUsers GetObject(string userID)
        {
            var mapper = new Mapper(_session);
            // The user ID arrives as text, and Guid.Parse throws on anything that is not a GUID.
            // Only user_id is bound, so if several rows match, the first row returned is taken. If
            // no row matches, FirstOrDefault returns null.
            var result = mapper.FirstOrDefault<ClientUsers>("SELECT * FROM client_users WHERE user_id=?", Guid.Parse(userID));
            return result;
        }

        public void Insert(ClientUsers item)
        {
            
            try
            {
                var table = new Table<ClientUsers>(_session);
                // Only these five properties are copied into the new object, so only their columns
                // are written. A CQL insert on an existing key overwrites that row's columns.
                var obj = new ClientUsers
                {
                    ClientID = item.ClientID,
                    UserID = item.UserID,
                    UserPin = item.UserPin,
                    Speciality = item.Speciality,
                    YearBatch = item.YearBatch,
                };
                table.Insert(obj).Execute();
            }
            catch (NoHostAvailableException ex)
            {
                // On NoHostAvailableException, each contacted host is printed with its error
                // message, and then the same exception is rethrown.
                Console.WriteLine("❌ Connection failed. No host available.");

                foreach (var error in ex.Errors)
                {
                    Console.WriteLine($"Host {error.Key} error: {error.Value.Message}");
                }
                throw;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(ClientUsers item)
        {

            var table = new Table<ClientUsers>(_session);
            // Sets only UserPin, Speciality and YearBatch on the row matched by both ClientID and
            // UserID. The two key columns are used only to find the row and are never changed.
            var cqlUpdate = table
                    .Where(c => c.ClientID == item.ClientID && c.UserID == item.UserID)
                    .Select(u => new ClientUsers
                    {
                        UserPin = item.UserPin,
                        Speciality = item.Speciality,
                        YearBatch = item.YearBatch,
                    })
                    .Update();
            cqlUpdate.Execute();

        }
    }
}
