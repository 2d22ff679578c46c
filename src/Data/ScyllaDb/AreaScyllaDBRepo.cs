/*
 * Reads and writes rows of the area table through one shared driver session, using the Mapper for
 * CQL reads and the LINQ Table for writes. Each call builds its own Mapper or Table over that
 * session, so the session is the only state the class holds.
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
    public class AreaScyllaDBRepo : IRepository<Area>
    {
        private readonly ISession _session;
        public AreaScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public IEnumerable<Area> GetAll()
        {
            var areaMapper = new Mapper(_session);
            var areas = areaMapper.Fetch<Area>("SELECT * FROM areas");
            return areas;
        }
        public Area GetObject(string id)
        {
            var areaMapper = new Mapper(_session);
            // Binds id to the ? placeholder and returns null when no row has that area_id.
            var area = areaMapper.FirstOrDefault<Area>("SELECT * FROM areas where area_id=?", id);
            return area;
        }
        public void Insert(Area item)
        {
            try
            {
                var table = new Table<Area>(_session);
                // Only AreaID, Specialities and Title are copied onto a fresh entity. CQL INSERT
                // is an upsert, so an existing row with the same AreaID is overwritten rather than
                // rejected.
                var newItem = new Area()
                {
                    AreaID = item.AreaID,
                    Specialities = item.Specialities,
                    Title = item.Title
                };
                var insertQuery = table.Insert(newItem);
                insertQuery.Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(Area item)
        {
            try
            {
                var table = new Table<Area>(_session);
                // Becomes one UPDATE keyed on AreaID that sets only the columns assigned in the
                // projection; CQL UPDATE also upserts, so an unknown AreaID creates a row instead
                // of failing.
                var updateQuery = table.Where(c => c.AreaID == item.AreaID)
                    .Select(u => new Area
                    {
                        Specialities = item.Specialities,
                        Title = item.Title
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
