/*
 * Keeps local Package documents, with their embedded folder trees, in the LiteDB collection
 * "Package", keyed by PackageID.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class PackageLiteDBRepo : IRepository<Package>
    {
        private readonly ILiteCollection<Package> _package;
        private readonly LiteDatabase _liteDb;
        public PackageLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _package = _liteDb.GetCollection<Package>("Package");
        }

        public IEnumerable<Package> GetAll()
        {
            return _package.FindAll();
        }

        public Package GetObject(string id)
        {
            // Returns null when no package carries the id.
            return _package.Find(p => p.PackageID == id).FirstOrDefault();
        }

        public void Insert(Package item)
        {
            _package.Insert(item);
        }

        public void Delete(Package item)
        {
            // Deletes by PackageID as the document key. A missing key is silently ignored because
            // the returned flag is dropped.
            _package.Delete(item.PackageID);
        }
    }
}
