/*
 * Reads and writes the local change log in the LiteDB collection "SyncActivityLog". The caller
 * sets ClientID, MachineID and LastSyncedOn before GetAll, then passes each handled entry to
 * Update.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    /// <summary>
    /// The hub's local change log. GetAll reads the changes of ClientID and MachineID still
    /// pending (status "P") and made after LastSyncedOn, oldest first; Update marks one synced.
    /// </summary>
    public class SyncLiteDBRepository : IRepository<SyncActivityLog>
    {
        private readonly ILiteCollection<SyncActivityLog> _sync;
        private readonly LiteDatabase _liteDb;

        /// <summary>
        /// Held as a string but compared as a Guid, so it must parse as a Guid whenever GetAll
        /// runs, or GetAll throws.
        /// </summary>
        public string ClientID { get; set; }
        public string MachineID { get; set; }
        public DateTime LastSyncedOn { get; set; }

        public SyncLiteDBRepository(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _sync = _liteDb.GetCollection<SyncActivityLog>("SyncActivityLog");
        }

        public IEnumerable<SyncActivityLog> GetAll()
        {
            var clientID = Guid.Parse(ClientID);
            // The cutoff is exclusive. With LastSyncedOn at 10:00, pending entries created at
            // 09:59 and 10:00 are skipped, and one created at 10:05 is returned.
            return _sync.Find(s => s.ClientID == clientID && s.MachineID == MachineID && s.Status == "P" && s.CreatedOn > LastSyncedOn)
                .OrderBy(s => s.CreatedOn);
        }

        public SyncActivityLog GetObject(string id)
        {
            var logID = Guid.Parse(id);
            return _sync.Find(s => s.SyncActivityLogID == logID).FirstOrDefault();
        }

        public void Insert(SyncActivityLog item)
        {
            _sync.Insert(item);
        }

        public void Update(SyncActivityLog item)
        {
            // Once marked "S", the entry no longer passes the "P" filter, so a later GetAll does
            // not return it again.
            item.Status = "S";
            item.SyncedOn = DateTime.Now;
            _sync.Update(item);
        }
    }
}
