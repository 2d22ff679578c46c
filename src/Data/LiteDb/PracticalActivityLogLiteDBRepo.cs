/*
 * Appends and reads practical activity log entries in the LiteDB collection
 * "PracticalActivityLog". Entries are never updated or deleted here.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class PracticalActivityLogLiteDBRepo : IRepository<PracticalActivityLog>
    {
        private readonly ILiteCollection<PracticalActivityLog> _log;
        private readonly LiteDatabase _liteDb;
        public PracticalActivityLogLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _log = _liteDb.GetCollection<PracticalActivityLog>("PracticalActivityLog");
        }

        public IEnumerable<PracticalActivityLog> GetAll()
        {
            return _log.FindAll();
        }

        public PracticalActivityLog GetObject(string id)
        {
            // The id must be a Guid string: a null or malformed id throws before any query runs,
            // whereas an unknown Guid returns null.
            var logID = Guid.Parse(id);
            // LogId is an ordinary field rather than the document key, so this filters on that
            // field. Each stored entry also gets a generated ObjectId key.
            return _log.Find(l => l.LogId == logID).FirstOrDefault();
        }

        public void Insert(PracticalActivityLog item)
        {
            _log.Insert(item);
        }
    }
}
