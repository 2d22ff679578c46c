/*
 * Appends and reads user activity log entries in the LiteDB collection "UserActivityLog", keyed by
 * UserActivityLogID. Entries are never changed or removed here.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class UserActivityLogLiteDBRepo : IRepository<UserActivityLog>
    {
        private readonly ILiteCollection<UserActivityLog> _log;
        private readonly LiteDatabase _liteDb;
        public UserActivityLogLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _log = _liteDb.GetCollection<UserActivityLog>("UserActivityLog");
        }

        public IEnumerable<UserActivityLog> GetAll()
        {
            return _log.FindAll();
        }

        public UserActivityLog GetObject(string id)
        {
            // A null or non-Guid id throws here; a well-formed Guid with no matching entry yields
            // null.
            var logID = Guid.Parse(id);
            return _log.Find(l => l.UserActivityLogID == logID).FirstOrDefault();
        }

        public void Insert(UserActivityLog item)
        {
            // Reinserting an entry whose UserActivityLogID is already stored fails on the key.
            _log.Insert(item);
        }
    }
}
