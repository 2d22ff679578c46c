/*
 * Reads and writes area-to-speciality rows, keyed by area and speciality, through one shared
 * driver session. Reads go through the Mapper with bound CQL parameters, and writes go through the
 * LINQ Table. GetAllByArea returns every speciality of one area, while GetObject accepts either a
 * bare area id or a combined "area~speciality" id and returns a single row. Every method creates
 * its Mapper or Table per call, so nothing but the session is shared.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class AreaSpecialityScyllaDBRepo : IRepository<AreaSpeciality>
    {
        private readonly ISession _session;
        public AreaSpecialityScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public IEnumerable<AreaSpeciality> GetAll()
        {
            var areaSpecialityMapper = new Mapper(_session);
            var areaSpecialities = areaSpecialityMapper.Fetch<AreaSpeciality>("select * from area_speciality");
            return areaSpecialities;
        }
        public IEnumerable<AreaSpeciality> GetAllByArea(string areaID)
        {
            var areaSpecialityMapper = new Mapper(_session);
            var areaSpecialities = areaSpecialityMapper.Fetch<AreaSpeciality>("select * from area_speciality where area_id=?", areaID);
            return areaSpecialities;
        }

        public AreaSpeciality GetObject(string id)
        {
            var areaSpecialityMapper = new Mapper(_session);
            AreaSpeciality areaSpeciality;
            // For "A1~S7" the query binds area_id "A1" and speciality_id "S7"; any segment after
            // the second tilde, as in "A1~S7~X", is ignored.
            if (id.Contains("~"))
            {
                var areaID = id.Split("~")[0];
                var specialityID = id.Split("~")[1];
                areaSpeciality = areaSpecialityMapper.FirstOrDefault<AreaSpeciality>("SELECT * FROM area_speciality where area_id=? and speciality_id=?", areaID, specialityID);
            }
            else
            {
                // With no tilde the id is taken as an area id alone, and the first matching row
                // for that area is returned, whichever speciality it holds.
                var areaID = id;
                areaSpeciality = areaSpecialityMapper.FirstOrDefault<AreaSpeciality>("SELECT * FROM area_speciality where area_id=?", areaID);
            }
            // Null when no row matches in either branch.
            return areaSpeciality;
        }

        public void Insert(AreaSpeciality item)
        {
            try
            {
                var table = new Table<AreaSpeciality>(_session);
                // The four listed properties are copied onto a new entity; as an upsert, the
                // insert replaces any row with the same key.
                var newItem = new AreaSpeciality()
                {
                    AreaID = item.AreaID,
                    AreaName = item.AreaName,
                    SpecialityID = item.SpecialityID,
                    SpecialityName = item.SpecialityName,
                };
                var insertQuery = table.Insert(newItem);
                insertQuery.Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(AreaSpeciality item)
        {
            try
            {
                var table = new Table<AreaSpeciality>(_session);
                // Both AreaID and SpecialityID go in the WHERE clause, so the update touches
                // exactly one row and only rewrites the two name columns.
                var updateQuery = table.Where(c => c.AreaID == item.AreaID && c.SpecialityID == item.SpecialityID)
                    .Select(u => new AreaSpeciality
                    {
                        AreaName = item.AreaName,
                        SpecialityName = item.SpecialityName,
                    }).Update();
                updateQuery.Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
