/*
 * Stores and reads Area documents in the LiteDB collection "Area", whose document ids are
 * generated as ObjectIds. Lookups go by the AreaID field, while Delete goes by the document's own
 * id, so each item carries two separate identifiers.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class AreaLiteDBRepo : IRepository<Area>
    {
        private readonly ILiteCollection<Area> _area;
        private readonly LiteDatabase _liteDb;
        public AreaLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _area = _liteDb.GetCollection<Area>("Area", BsonAutoId.ObjectId);
        }
        public void Delete(Area item)
        {
            _area.Delete(item.id);
        }

        public IEnumerable<Area> GetAll()
        {
            return _area.FindAll();
        }

        public Area GetObject(string id)
        {
            // Returns null when no document has that AreaID; if several match, the first one found
            // is returned.
            return _area.Find(a => a.AreaID == id).FirstOrDefault();
        }

        public void Insert(Area item)
        {
            _area.Insert(item);
        }

        public void Update(Area item)
        {
            _area.Update(item);
        }
    }
}
