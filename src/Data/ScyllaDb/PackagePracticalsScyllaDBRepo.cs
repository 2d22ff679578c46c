/*
 * Manages package_practicals rows in ScyllaDB through one injected session, each row addressed by
 * package, topic and practical IDs. The constructor maps the folder user-defined type onto Folder
 * before any query runs. A single-row lookup takes the three IDs joined by "~". Listing by package
 * or the whole table uses a per-call Mapper, while Insert and Update use a LINQ Table and block on
 * Execute. Delete throws NotSupportedException.
 */
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using Cassandra;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using SylaTor.HubSynchronization.ScyllaDbModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class PackagePracticalsScyllaDBRepo : IRepository<PackagePracticals>
    {
        private readonly ISession _session;
        public PackagePracticalsScyllaDBRepo(ISession session)
        {
            _session = session;
            // Maps Folder.PathOrder and Folder.Title to the folder type's path_order and title
            // fields. The mapping is defined on the session, so it holds for every later query
            // made through that session.
            _session.UserDefinedTypes.Define(UdtMap.For<Folder>("folder").Map(a => a.PathOrder, "path_order").Map(a => a.Title, "title"));
        }

        public void Delete(PackagePracticals item)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<PackagePracticals> GetAll()
        {
            var mapper = new Mapper(_session);
            var packagePracticals = mapper.Fetch<PackagePracticals>("SELECT * FROM package_practicals");
            return packagePracticals;
        }

        public PackagePracticals GetObject(string id)
        {

            // The id takes the form "packageID~topicID~practicalID", so "P~T~R" yields P, T and R.
            // An id with fewer than three segments throws IndexOutOfRangeException, and each part
            // must parse as a GUID.
            string packageID = id.Split("~")[0];
            string topicID = id.Split("~")[1];
            string practicalId = id.Split("~")[2];
            var mapper = new Mapper(_session);
            // All three IDs are bound, so the query targets a single row, and FirstOrDefault
            // returns null when none matches.
            var packagePractical = mapper.FirstOrDefault<PackagePracticals>("SELECT * FROM package_practicals where package_id=? AND topic_id=?" +
                " AND practical_id=?", Guid.Parse(packageID), Guid.Parse(topicID), Guid.Parse(practicalId));
            return packagePractical;
        }

        public IEnumerable<PackagePracticals> GetPackagePracticals(string id)
        {
            var mapper = new Mapper(_session);
            // Lists every practical of one package across all of its topics. The id must be a GUID
            // string.
            var packagePracticals = mapper.Fetch<PackagePracticals>("SELECT * FROM package_practicals where package_id=?", Guid.Parse(id));
            return packagePracticals;
        }

        public void Insert(PackagePracticals item)
        {
            
            try
            {
                var table = new Table<PackagePracticals>(_session);
                // Copies the three key IDs and every other mapped property. Writing an existing
                // key triple overwrites that row's columns.
                var obj = new PackagePracticals
                {
                    // Assign values to the properties of the obj instance
                    PackageID = item.PackageID,
                    TopicID = item.TopicID,
                    PracticalID = item.PracticalID,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    Description = item.Description,
                    ImageURL = item.ImageURL,
                    IsActive = item.IsActive,
                    IsDeleted = item.IsDeleted,
                    PracticalDescription = item.PracticalDescription,
                    PracticalOrder = item.PracticalOrder,
                    PracticalTitle = item.PracticalTitle,
                    Specialities = item.Specialities,
                    Title = item.Title,
                    TopicOrder=item.TopicOrder,
                    TopicPath = item.TopicPath,
                    TopicTitle = item.TopicTitle,
                    UpdatedBy = item.UpdatedBy,
                    UpdatedOn = item.UpdatedOn,
                };
                table.Insert(obj).Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(PackagePracticals item)
        {

            try
            {
                var table = new Table<PackagePracticals>(_session);
                // Rewrites every non-key column, including TopicOrder, TopicPath and TopicTitle,
                // on the row matched by the item's PackageID, TopicID and PracticalID.
                var cqlUpdate = table
                   .Where(c => c.PackageID == item.PackageID && c.TopicID == item.TopicID && c.PracticalID == item.PracticalID)
                   .Select(u => new PackagePracticals
                   {
                       // Assign values to the properties of the obj instance
                       CreatedBy = item.CreatedBy,
                       CreatedOn = item.CreatedOn,
                       Description = item.Description,
                       ImageURL = item.ImageURL,
                       IsActive = item.IsActive,
                       IsDeleted = item.IsDeleted,
                       PracticalDescription = item.PracticalDescription,
                       PracticalOrder = item.PracticalOrder,
                       PracticalTitle = item.PracticalTitle,
                       Specialities = item.Specialities,
                       Title = item.Title,
                       TopicOrder = item.TopicOrder,
                       TopicPath = item.TopicPath,
                       TopicTitle = item.TopicTitle,
                       UpdatedBy = item.UpdatedBy,
                       UpdatedOn = item.UpdatedOn,
                }).Update();
                cqlUpdate.Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
