/*
 * Reads and inserts the packages assigned to clients, with an expiry date and creator, in the
 * client packages table. GetObject returns the first package row of a client, and the GetAll
 * overload returns every row of that client. Inserts run through the LINQ Table over the shared
 * session, and a failure to reach any host is written to the console, host by host, before the
 * exception is rethrown.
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
    public class ClientPackagesScyllaDBRepo : IRepository<ClientPackages>
    {
        private readonly ISession _session;
        public ClientPackagesScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public IEnumerable<ClientPackages> GetAll()
        {
            var mapper = new Mapper(_session);
            var clientPackages = mapper.Fetch<ClientPackages>("SELECT * FROM client_packages");
            return clientPackages;
        }

        public ClientPackages GetObject(string id)
        {
            var clientMapper = new Mapper(_session);
            // Only the first row for client_id comes back, or null if the client has none.
            var clientPackages = clientMapper.FirstOrDefault<ClientPackages>("SELECT * FROM client_packages where client_id=?", id);
            return clientPackages;
        }

        public IEnumerable<ClientPackages> GetAll(string clientID)
        {
            var mapper = new Mapper(_session);
            var clientPackages = mapper.Fetch<ClientPackages>("SELECT * FROM client_packages where client_id=?", clientID);
            return clientPackages;
        }

        public void Insert(ClientPackages item)
        {
            try
            {
                var table = new Table<ClientPackages>(_session);
                // CreatedOn is stamped from the worker's local clock at insert time, so any
                // CreatedOn set on item is dropped. The insert upserts on the key.
                var newItem = new ClientPackages()
                {
                    ClientID = item.ClientID,
                    PackageID = item.PackageID,
                    ExpiresOn= item.ExpiresOn,
                    CreatedBy=item.CreatedBy,
                    CreatedOn=DateTime.Now
                };
                var insertQuery = table.Insert(newItem);
                insertQuery.Execute();
            }
            catch (NoHostAvailableException noHostEx)
            {
                Console.WriteLine("❌ Connection failed. No host available.");

                // One console line per host tried, with that host's error message.
                foreach (var error in noHostEx.Errors)
                {
                    Console.WriteLine($"Host {error.Key} error: {error.Value.Message}");
                }
                // Rethrown with its stack trace intact.
                throw;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
