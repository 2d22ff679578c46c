/*
 * Keeps local Module documents in the LiteDB collection "Module". ModuleID serves as the document
 * key, so lookups and deletes go by that key.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class ModuleLiteDBRepo : IRepository<Module>
    {
        private readonly ILiteCollection<Module> _module;
        private readonly LiteDatabase _liteDb;
        public ModuleLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _module = _liteDb.GetCollection<Module>("Module");
        }

        public IEnumerable<Module> GetAll()
        {
            return _module.FindAll();
        }

        public Module GetObject(string id)
        {
            return _module.Find(m => m.ModuleID == id).FirstOrDefault();
        }

        public void Insert(Module item)
        {
            // Inserting a module whose ModuleID is already stored fails on the unique key rather
            // than replacing it.
            _module.Insert(item);
        }

        public void Delete(Module item)
        {
            // A ModuleID that matches no document is silently ignored, because the flag Delete
            // returns is discarded.
            _module.Delete(item.ModuleID);
        }
    }
}
