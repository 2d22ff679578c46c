/*
 * Reads and writes sync-status rows in the Cassandra/Scylla log_sync table through the Cassandra
 * driver's mapper and LINQ Table APIs. Callers must set ClientID, MachineID and LastSyncedOn
 * before calling GetAll, because the query takes its filter values from those fields rather than
 * from parameters. Update marks one row as synced with status "S", the counterpart of the pending
 * "P" rows that GetAll returns.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using System;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb
{
    /// <summary>
    /// Repository for sync-status records in the log_sync table. GetAll reads the rows of
    /// ClientID and MachineID that are still pending and were created after LastSyncedOn.
    /// </summary>
    public class SyncScyllaDBRepo : IRepository<LogSync>
    {
        private readonly ISession _session;
        private Guid _clientID;
        private string _machineID;
        private DateTime _lastSyncedOn;

        public Guid ClientID { get => _clientID; set => _clientID = value; }
        public string MachineID { get => _machineID; set => _machineID = value; }
        public DateTime LastSyncedOn { get => _lastSyncedOn; set => _lastSyncedOn = value; }

        public SyncScyllaDBRepo(ISession session)
        {
            _session = session;
            // Registers the modified_changes UDT mapping on the shared session so ModifiedChanges
            // values can be read and written; this runs again on every construction.
            _session.UserDefinedTypes.Define(  
                UdtMap.For<ModifiedChanges>("modified_changes")
                .Map(a => a.PropertyName, "property_name")
                .Map(a => a.OldValue, "old_value")
                .Map(a => a.NewValue, "new_value")
            );
        }
        public void Delete(LogSync item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<LogSync> GetAll()
        {
            var mapper = new Mapper(_session);
            // ALLOW FILTERING lets the server accept these conditions even if it has to scan, and
            // the strict created_on > comparison leaves out a row stamped exactly at LastSyncedOn.
            var result = mapper.Fetch<LogSync>("SELECT * FROM log_sync WHERE client_id=? AND machine_id=? AND status=? AND created_on>? ALLOW FILTERING", _clientID, _machineID, "P", _lastSyncedOn);
            // Sorting happens in memory after the fetch, oldest CreatedOn first.
            return result.OrderBy(l => l.CreatedOn);
        }

        public LogSync GetObject(string id)
        {
            // An id that does not parse as a Guid gives null without running a query.
            if (!Guid.TryParse(id, out var logID))
                return null;
            var mapper = new Mapper(_session);
            var result = mapper.FirstOrDefault<LogSync>("SELECT * FROM log_sync WHERE log_id=?", logID);
            return result;
        }

        public void Insert(LogSync item)
        {
               
            var table = new Table<LogSync>(_session);

            var logSyncDetails = new LogSync
            {
                ClientID = item.ClientID,
                EntityID = item.EntityID,
                LogID = item.LogID,
                MachineID = item.MachineID,
                ModifiedChanges = item.ModifiedChanges,
                Status = item.Status,
                TableName = item.TableName,
                UserID = item.UserID,
                CreatedOn = item.CreatedOn,
                LastTried = item.LastTried,
                SyncedOn = item.SyncedOn
            };

            table.Insert(logSyncDetails).Execute();
        }

        public void Update(LogSync item)
        {
            var table = new Table<LogSync>(_session);
            
            var statement = table.Where(c => c.LogID == item.LogID)
                .Select(u => new LogSync { SyncedOn = DateTime.Now, Status = "S"})
                .Update();
            statement.Execute();
        }
    }

}
