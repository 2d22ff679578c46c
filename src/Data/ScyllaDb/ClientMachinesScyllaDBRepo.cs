/*
 * Stores which machines belong to which client, with an active flag and a last-synced time, in the
 * client machines table. Rows are found either by client id alone, giving the first machine of
 * that client, or by the client and machine pair. Inserts and updates run through the LINQ Table
 * over the one session passed in, while reads use a Mapper built per call.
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
    public class ClientMachinesScyllaDBRepo : IRepository<ClientMachines>
    {
        private readonly ISession _session;
        public ClientMachinesScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public IEnumerable<ClientMachines> GetAll()
        {
            var clientMachineMapper = new Mapper(_session);
            var clientMachines = clientMachineMapper.Fetch<ClientMachines>($"SELECT * FROM client_machines");
            // The fetched rows are wrapped with AsQueryable, and later LINQ on the result runs in
            // memory, not in the database.
            return clientMachines.AsQueryable();
        }

        public ClientMachines GetObject(string id)
        {
            var clientMachineMapper = new Mapper(_session);
            // A client can own many machines; this returns only the first row found for client_id,
            // or null if none.
            var clientMachines = clientMachineMapper.FirstOrDefault<ClientMachines>("SELECT * FROM client_machines WHERE client_id=?", id);
            return clientMachines;
        }

        public ClientMachines GetObjectByMachineID(string clientID, string machineID)
        {
            var clientMachineMapper = new Mapper(_session);
            // Both ids are bound in order, so this returns the single row for that machine of that
            // client, or null.
            var clientMachines = clientMachineMapper.FirstOrDefault<ClientMachines>("SELECT * FROM client_machines WHERE client_id=? AND machine_id=?", clientID, machineID);
            return clientMachines;
        }

        public void Insert(ClientMachines item)
        {
            var table = new Table<ClientMachines>(_session);

            // Unlike the other writes, this has no try block, so driver errors reach the caller
            // directly. The insert is an upsert on the key.
            var newItem = new ClientMachines()
            {
                ClientID = item.ClientID,
                MachineID = item.MachineID,
                IsActive = item.IsActive,
                LastSyncedOn= item.LastSyncedOn
            };
            var insertQuery = table.Insert(newItem);
            insertQuery.Execute();
        }

        public void Update(ClientMachines item)
        {
            try
            {
                var table = new Table<ClientMachines>(_session);
                // Keyed on the client and machine pair; only IsActive and LastSyncedOn are set,
                // and a missing pair creates a row.
                var updateQuery = table.Where(c => c.ClientID == item.ClientID && c.MachineID == item.MachineID)
                    .Select(c => new ClientMachines
                    {
                        IsActive = item.IsActive,
                        LastSyncedOn = item.LastSyncedOn
                    }).Update();
                updateQuery.Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
