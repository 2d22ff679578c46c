/*
 * Appends and reads VR analytics records in the LiteDB collection "VRAnalytics". Records are only
 * inserted, never updated or deleted here.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class VRAnalyticsLiteDBRepo : IRepository<VRAnalytics>
    {
        private readonly ILiteCollection<VRAnalytics> _log;
        private readonly LiteDatabase _liteDb;
        public VRAnalyticsLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _log = _liteDb.GetCollection<VRAnalytics>("VRAnalytics");
        }

        public IEnumerable<VRAnalytics> GetAll()
        {
            return _log.FindAll();
        }

        public VRAnalytics GetObject(string id)
        {
            var logID = Guid.Parse(id);
            // VRAnalyticsLogID is not the document key, so this filters on an ordinary field. A
            // malformed id throws before the query.
            return _log.Find(l => l.VRAnalyticsLogID == logID).FirstOrDefault();
        }

        public void Insert(VRAnalytics item)
        {
            _log.Insert(item);
        }
    }
}
