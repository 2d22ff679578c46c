/*
 * Stores Unity/VR session analytics rows in the log_unity table over a Cassandra/Scylla session.
 * The constructor registers the crash_data, location_data, assessment_data and task_data UDT
 * mappings so those nested values can be read and written. Insert skips any log whose UserPIN
 * equals one fixed value, writing nothing and raising no error for it. Reads by id take a Guid
 * string, and two client-scoped reads serve syncing, one of them bounded by start_time. Delete
 * throws NotImplementedException.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class VRAnalyticsScyllaDBRepo : IRepository<UnityLog>
    {
        private readonly ISession _session;
        public VRAnalyticsScyllaDBRepo(ISession session)
        {
            _session = session;
            // The mappings are defined on the shared session every time a repository is
            // constructed, and each Map pairs a C# property with the UDT's field name.
            _session.UserDefinedTypes.Define(
                UdtMap.For<CrashData>("crash_data")
                .Map(a => a.LogType, "log_type")
                .Map(a => a.Message, "message")
                .Map(a => a.StackTrace, "stack_trace")
                .Map(a => a.Time, "time")
                .Map(a => a.SceneName, "scene_name"),

                UdtMap.For<LocationData>("location_data")
                .Map(a => a.IP, "ip")
                .Map(a => a.City, "city")
                .Map(a => a.Loc, "loc"),

                UdtMap.For<AssessmentData>("assessment_data")
                .Map(a => a.QuizName, "quiz_name")
                .Map(a => a.ScorePercent, "score_percent"),

                UdtMap.For<TaskData>("task_data")
                .Map(a => a.TaskName, "task_name")
                .Map(a => a.TaskStatus, "task_status")

                );
        }

        public void Delete(UnityLog item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<UnityLog> GetAll()
        {
            var mapper = new Mapper(_session);
            var result = mapper.Fetch<UnityLog>("SELECT * FROM log_unity");
            // Fetches every row in log_unity; AsQueryable only wraps the results, which stay in
            // memory.
            return result.AsQueryable();
        }

        public UnityLog GetObject(string id)
        {
            // An id that does not parse as a Guid yields null, and no query is sent.
            if (!Guid.TryParse(id, out var logID))
                return null;
            var mapper = new Mapper(_session);
            var result = mapper.FirstOrDefault<UnityLog>("SELECT * FROM log_unity WHERE log_id=?", logID);
            return result;
        }

        public void Insert(UnityLog item)
        {
            try
            {
                // A log whose UserPIN is exactly "12345" is dropped silently: the method returns
                // normally without inserting anything.
                if (item.UserPIN != "12345")
                {
                    var table = new Table<UnityLog>(_session);
                    // Only these listed properties reach the insert; any other property of the
                    // input stays at its default.
                    var unityLog = new UnityLog
                    {
                        LogID = item.LogID,
                        ClientID = item.ClientID,
                        UserPIN = item.UserPIN,
                        ModuleID = item.ModuleID,
                        PracticalID = item.PracticalID,
                        FPSDrop = item.FPSDrop,
                        DeviceModel = item.DeviceModel,
                        DeviceName = item.DeviceName,
                        VRDeviceModel = item.VRDeviceModel,
                        SessionDuration = item.SessionDuration,
                        EngagementTime = item.EngagementTime,
                        CrashReportData = item.CrashReportData,
                        LocationData = item.LocationData,
                        IsModuleCompleted = item.IsModuleCompleted,
                        TaskCompletionRate = item.TaskCompletionRate,
                        TaskSkipRate = item.TaskSkipRate,
                        AssessmentData = item.AssessmentData,
                        StartTime = item.StartTime,
                        EndTime = item.EndTime,
                        TaskData = item.TaskData

                    };
                    // Execute runs synchronously and blocks until the insert completes or throws.
                    table.Insert(unityLog).Execute();

                }
                
            }
            catch (NoHostAvailableException ex)
            {
                // Only the no-host failure is caught here: each host's error goes to the console
                // and the exception is rethrown unchanged, while other exceptions pass straight
                // through.
                Console.WriteLine("❌ Connection failed. No host available.");
                foreach (var kvp in ex.Errors)
                {
                    Console.WriteLine($"Host {kvp.Key} error: {kvp.Value.Message}");
                }
                throw;
            }
        }

        public void Update(UnityLog item)
        {
            var table = new Table<UnityLog>(_session);
            // Overwrites every listed column on the row whose LogID matches, using the input's
            // values.
            var statement = table.Where(u => u.LogID == item.LogID)
                .Select(u => new UnityLog
                {
                    ClientID = item.ClientID,
                    UserPIN = item.UserPIN,
                    ModuleID = item.ModuleID,
                    PracticalID = item.PracticalID,
                    FPSDrop = item.FPSDrop,
                    DeviceModel = item.DeviceModel,
                    DeviceName = item.DeviceName,
                    VRDeviceModel = item.VRDeviceModel,
                    SessionDuration = item.SessionDuration,
                    EngagementTime = item.EngagementTime,
                    CrashReportData = item.CrashReportData,
                    LocationData = item.LocationData,
                    IsModuleCompleted = item.IsModuleCompleted,
                    TaskCompletionRate = item.TaskCompletionRate,
                    TaskSkipRate = item.TaskSkipRate,
                    AssessmentData = item.AssessmentData,
                    StartTime = item.StartTime,
                    EndTime = item.EndTime,
                    TaskData = item.TaskData
                })
                .Update();
            // The update is sent only when Execute runs; the statement built above does nothing
            // until then.
            statement.Execute();
        }

        public IEnumerable<UnityLog> GetAllForSync(Guid clientID, DateTime lastSyncDate)
        {
            var mapper = new Mapper(_session);

            // Unlike the user-log query, the time bound here is on start_time, and the strict >
            // comparison leaves out a session that started exactly at lastSyncDate.
            string cql = "SELECT * FROM log_unity WHERE client_id = ? AND start_time > ? ALLOW FILTERING";
            var result = mapper.Fetch<UnityLog>(cql, clientID, lastSyncDate);

            return result.AsQueryable();
        }

        public IEnumerable<UnityLog> GetAllForSyncByClientID(Guid clientID)
        {
            var mapper = new Mapper(_session);
            // Returns all of a client's sessions with no time bound; ALLOW FILTERING lets the
            // server run the client_id filter even if it has to scan.
            string cql = "SELECT * FROM log_unity WHERE client_id = ? ALLOW FILTERING";
            var result = mapper.Fetch<UnityLog>(cql, clientID);
            return result.AsQueryable();
        }
    }
}
