/*
 * Keeps local Speciality documents, with their embedded modules, in the LiteDB collection
 * "Speciality", keyed by SpecialityID. Unlike most of these repositories, it can also replace a
 * stored document.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class SpecialityLiteDBRepo : IRepository<Speciality>
    {
        private readonly ILiteCollection<Speciality> _speciality;
        private readonly LiteDatabase _liteDb;
        public SpecialityLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _speciality = _liteDb.GetCollection<Speciality>("Speciality");
        }

        public IEnumerable<Speciality> GetAll()
        {
            return _speciality.FindAll();
        }

        public Speciality GetObject(string id)
        {
            return _speciality.Find(s => s.SpecialityID == id).FirstOrDefault();
        }

        public void Insert(Speciality item)
        {
            // Throws on an already stored SpecialityID, so an existing speciality has to go
            // through Update instead.
            _speciality.Insert(item);
        }

        public void Update(Speciality item)
        {
            // Replaces the whole stored document matched by SpecialityID. When none matches,
            // nothing is written and the returned false is dropped.
            _speciality.Update(item);
        }

        public void Delete(Speciality item)
        {
            _speciality.Delete(item.SpecialityID);
        }
    }
}
