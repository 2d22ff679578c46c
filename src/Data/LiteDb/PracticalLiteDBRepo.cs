/*
 * Keeps local Practical documents in the LiteDB collection "Practical", keyed by PracticalID, with
 * insert, lookup by that key and delete.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class PracticalLiteDBRepo : IRepository<Practical>
    {
        private readonly ILiteCollection<Practical> _practical;
        private readonly LiteDatabase _liteDb;
        public PracticalLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _practical = _liteDb.GetCollection<Practical>("Practical");
        }

        public IEnumerable<Practical> GetAll()
        {
            return _practical.FindAll();
        }

        public Practical GetObject(string id)
        {
            return _practical.Find(p => p.PracticalID == id).FirstOrDefault();
        }

        public void Insert(Practical item)
        {
            // Fails if the PracticalID is already stored, since it is the document key.
            _practical.Insert(item);
        }

        public void Delete(Practical item)
        {
            // Removes by key and ignores the returned flag, so deleting an absent practical does
            // nothing.
            _practical.Delete(item.PracticalID);
        }
    }
}
