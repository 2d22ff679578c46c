using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;
using SylaTor.HubSynchronization.WorkerService.Data.LiteDb;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using Area = SylaTor.HubSynchronization.LiteDbModel.Area;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Brings an area_speciality row onto the local area, or onto a new one. The area's title is
    /// the row's AreaName, and a "SpecialityName" change "id~title" adds that speciality to the
    /// area's own list, or renames and reactivates it there.
    /// </summary>
    public class AreasScyllaToLite : IDataTransformer<AreaSpeciality, Area>
    {
        private readonly SharedLiteDbService _sharedDbService;

        public AreasScyllaToLite(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }

        public Area Transform(AreaSpeciality source, List<ModifiedChanges> modifiedChanges)
        {
            var destination = _sharedDbService.Execute(db =>
            {
                IRepository<Area> repository = new AreaLiteDBRepo(db);
                return repository.GetObject(source.AreaID);
            }) ?? new Area { AreaID = source.AreaID, Speciality = new List<Speciality>() };
            destination.Title = source.AreaName;
            foreach (var change in modifiedChanges.Where(c => c.PropertyName == "SpecialityName"))
            {
                var specialityID = change.NewValue.Split('~')[0];
                var title = change.NewValue.Contains('~') ? change.NewValue.Split('~')[1] : change.NewValue;
                var speciality = destination.Speciality.Find(s => s.SpecialityID == specialityID);
                if (speciality == null)
                {
                    destination.Speciality.Add(new Speciality { SpecialityID = specialityID, Title = title, IsActive = true });
                }
                else
                {
                    speciality.Title = title;
                    speciality.IsActive = true;
                }
            }
            return destination;
        }
    }
}
