/*
 * Reads and inserts the modules assigned to clients, stored one row per client and module in the
 * client modules table. Reads use a Mapper per call, with GetObject returning the first module of
 * a client and the GetAll overload returning all of them. Inserts go through the LINQ Table and
 * log per-host connection errors to the console before the exception moves on.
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
    public class ClientModulesScyllaDBRepo : IRepository<ClientModules>
    {
        private readonly ISession _session;
        public ClientModulesScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public IEnumerable<ClientModules> GetAll()
        {
            var mapper = new Mapper(_session);
            var clientModules = mapper.Fetch<ClientModules>("SELECT * FROM client_modules");
            return clientModules;
        }

        public ClientModules GetObject(string id)
        {
            var clientMapper = new Mapper(_session);
            // Returns only the first row for that client_id, or null; use the GetAll(clientID)
            // overload to get every module.
            var clientModules = clientMapper.FirstOrDefault<ClientModules>("SELECT * FROM client_modules where client_id=?", id);
            return clientModules;
        }

        public IEnumerable<ClientModules> GetAll(string clientID)
        {
            var mapper = new Mapper(_session);
            var clientModules = mapper.Fetch<ClientModules>("SELECT * FROM client_modules where client_id=?", clientID);
            return clientModules;
        }

        public void Insert(ClientModules item)
        {
            try
            {
                var table = new Table<ClientModules>(_session);
                // Only ClientID and ModuleID are copied; re-inserting an existing pair overwrites
                // it instead of failing.
                var newItem = new ClientModules()
                {
                    ClientID = item.ClientID,
                    ModuleID = item.ModuleID
                };
                var insertQuery = table.Insert(newItem);
                insertQuery.Execute();
            }
            catch (NoHostAvailableException noHostEx)
            {
                Console.WriteLine("❌ Connection failed. No host available.");

                // Errors maps each host that was tried to the exception it gave, so one line is
                // printed per host.
                foreach (var error in noHostEx.Errors)
                {
                    Console.WriteLine($"Host {error.Key} error: {error.Value.Message}");
                }
                // A bare throw keeps the original stack trace as the exception goes up to the
                // caller.
                throw;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
