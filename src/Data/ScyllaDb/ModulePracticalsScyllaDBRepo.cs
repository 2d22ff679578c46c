/*
 * Handles module_practicals rows in ScyllaDB, each addressed by a module ID plus a practical ID
 * and carrying a VRBuild build description. The constructor registers the vr_build user-defined
 * type mapping on the shared session, so it is in place before any read or write maps BuildInfo.
 * Lookups build a Mapper per call and run hand-written CQL by module, by both IDs, or by practical
 * alone. Insert and Update use a LINQ Table and block on Execute. Delete throws
 * NotSupportedException.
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
    public class ModulePracticalsScyllaDBRepo : IRepository<ModulePracticals>
    {
        private readonly ISession _session;
        public ModulePracticalsScyllaDBRepo(ISession session)
        {
            _session = session;
            // Maps VRBuild's Name, Version and SizeInMB to the name, version and size_in_mb fields
            // of the vr_build type, which lets the driver read and write BuildInfo. The mapping is
            // set on the session, so it applies to every user of that session, and it is defined
            // again each time a repository is built.
            _session.UserDefinedTypes.Define(UdtMap.For<VRBuild>("vr_build").Map(a => a.Name, "name").Map(a => a.Version, "version").Map(a => a.SizeInMB, "size_in_mb"));
        }

        public void Delete(ModulePracticals item)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<ModulePracticals> GetAll()
        {
            var mapper = new Mapper(_session);
            // Returns every row of the table as the Fetch result, without wrapping it in
            // AsQueryable.
            var modulePracticals = mapper.Fetch<ModulePracticals>("SELECT * FROM module_practicals");
            return modulePracticals;
        }


        public IEnumerable<ModulePracticals> GetAllByModuleID(string moduleID)
        {
            var mapper = new Mapper(_session);
            // Returns all practicals belonging to one module. Guid.Parse throws if moduleID is not
            // a GUID.
            var modulePracticals = mapper.Fetch<ModulePracticals>("SELECT * FROM module_practicals where module_id=?", Guid.Parse(moduleID));
            return modulePracticals;
        }
        public ModulePracticals GetObject(string id)
        {

            // The id is a composite "moduleID~practicalID", so splitting "M~P" gives "M" and "P".
            // An id with no "~" throws IndexOutOfRangeException at index 1, and any segments after
            // the second are ignored.
            string moduleID = id.Split("~")[0];
            string practicalID = id.Split("~")[1];
            var mapper = new Mapper(_session);
            // FirstOrDefault runs as LINQ over the fetched rows and returns null when the pair
            // matches no row.
            var modulePracticals = mapper.Fetch<ModulePracticals>("SELECT * FROM module_practicals where module_id=? and practical_id=?", Guid.Parse(moduleID), Guid.Parse(practicalID)).FirstOrDefault();
            return modulePracticals;
        }

        //get module detail using practical id
        public ModulePracticals GetModuleByPractical(string practicalID)
        {
            var mapper = new Mapper(_session);
            var practId = Guid.Parse(practicalID);
            // Filters on practical_id alone and keeps the first row returned. If one practical
            // sits under several modules, which module comes back depends on the order in which
            // ScyllaDB returns the rows.
            var modulePracticals = mapper.Fetch<ModulePracticals>("SELECT * FROM module_practicals WHERE practical_id = ?", practId).FirstOrDefault();
            return modulePracticals;
        }
        public void Insert(ModulePracticals item)
        {
            
            try
            {
                var table = new Table<ModulePracticals>(_session);
                // Copies both key IDs, BuildInfo and every other mapped property into a fresh
                // object. An insert on an existing ModuleID/PracticalID pair overwrites that row's
                // columns.
                var obj = new ModulePracticals
                {
                    // Assign values to the properties of the obj instance
                    ModuleID = item.ModuleID,
                    PracticalID = item.PracticalID,
                    BuildInfo = item.BuildInfo,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    Description = item.Description,
                    ImageURL = item.ImageURL,
                    IsActive = item.IsActive,
                    IsDeleted = item.IsDeleted,
                    Overview = item.Overview,
                    PracticalDescription = item.PracticalDescription,
                    PracticalOrder = item.PracticalOrder,
                    PracticalTitle = item.PracticalTitle,
                    Specialities = item.Specialities,
                    Title = item.Title,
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

        public void Update(ModulePracticals item)
        {

            try
            {
                var table = new Table<ModulePracticals>(_session);
                // Rewrites every non-key column, CreatedBy and CreatedOn included, on the row
                // matched by ModuleID and PracticalID. The two keys are only matched and stay
                // unchanged.
                var cqlUpdate = table
                    .Where(c => c.ModuleID == item.ModuleID && c.PracticalID == item.PracticalID)
                    .Select(u => new ModulePracticals
                    {
                        // Assign values to the properties of the obj instance
                        BuildInfo = item.BuildInfo,
                        CreatedBy = item.CreatedBy,
                        CreatedOn = item.CreatedOn,
                        Description = item.Description,
                        ImageURL = item.ImageURL,
                        IsActive = item.IsActive,
                        IsDeleted = item.IsDeleted,
                        Overview = item.Overview,
                        PracticalDescription = item.PracticalDescription,
                        PracticalOrder = item.PracticalOrder,
                        PracticalTitle = item.PracticalTitle,
                        Specialities = item.Specialities,
                        Title = item.Title,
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
