/*
 * Maps a locally stored VR analytics record onto the ScyllaDB log model. Every call builds a fresh
 * UnityLog from the source alone. Nested crash, assessment and task lists are copied item by item,
 * and the location is copied when present. The change list is not read, so the whole record is
 * mapped each time.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;
using SylaTor.HubSynchronization.WorkerService.Data.LiteDb;
using SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb;
using SylaTor.HubSynchronization.WorkerService.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using Cassandra;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    public partial class VRAnalyticsLiteToScylla : IDataTransformer<VRAnalytics, UnityLog>
    {
        private readonly ISession _session;
        private readonly SharedLiteDbService _sharedDbService;

        // Constructor for production use with SharedLiteDbService
        public VRAnalyticsLiteToScylla(ISession session, SharedLiteDbService sharedDbService)
        {
            _session = session;
            _sharedDbService = sharedDbService;
        }

        // Constructor for testing/backward compatibility
        public VRAnalyticsLiteToScylla(ISession session)
        {
            _session = session;
            _sharedDbService = null;
        }

        /// <summary>
        /// The local VRAnalyticsLogID becomes LogID, so the same local record maps to the same
        /// ScyllaDB log id on every call.
        /// </summary>
        public UnityLog Transform(VRAnalytics source, List<ModifiedChanges> modifiedChanges)
        {
            // Exceptions raised during the mapping reach the caller through the catch below.
            try
            {
                IRepository<UnityLog> scyllaDBRepo = new VRAnalyticsScyllaDBRepo(_session);
                List<ScyllaDbModel.CrashData> crashReports = new List<ScyllaDbModel.CrashData>();
                // Null source lists become empty lists rather than null, so each list in the
                // returned UnityLog is non-null.
                if (source.CrashReportData != null)
                {
                    foreach (LiteDbModel.CrashData crash in source.CrashReportData)
                    {
                        // Crash entries are copied field for field; type, message, scene, stack
                        // trace and time carry over unchanged.
                        crashReports.Add(new ScyllaDbModel.CrashData()
                        {
                            LogType = crash.LogType,
                            Message = crash.Message,
                            SceneName = crash.SceneName,
                            StackTrace = crash.StackTrace,
                            Time = crash.Time
                        });
                    }
                }
                // Unlike the lists, a missing location stays null, whereas the ScyllaDB-to-LiteDB
                // direction stores an empty LocationData.
                ScyllaDbModel.LocationData locationData = null;
                if (source.LocationData != null)
                {
                    // Only the IP field changes spelling: LiteDB's Ip maps to ScyllaDB's IP.
                    locationData = new ScyllaDbModel.LocationData()
                    {
                        City = source.LocationData.City,
                        IP = source.LocationData.Ip,
                        Loc = source.LocationData.Loc
                    };
                }



                List<ScyllaDbModel.AssessmentData> assessmentData = new List<ScyllaDbModel.AssessmentData>();
                if (source.AssessmentData != null)
                {
                    foreach (LiteDbModel.AssessmentData assessment in source.AssessmentData)
                    {
                        // Only the quiz name and score percent are carried for each assessment.
                        assessmentData.Add(new ScyllaDbModel.AssessmentData()
                        {
                            QuizName = assessment.QuizName,
                            ScorePercent = assessment.ScorePercent
                        });
                    }
                }

                List<ScyllaDbModel.TaskData> taskData = new List<ScyllaDbModel.TaskData>();
                if (source.TaskData != null)
                {
                    foreach (LiteDbModel.TaskData task in source.TaskData)
                    {
                        taskData.Add(new ScyllaDbModel.TaskData()
                        {
                            TaskName = task.TaskName,
                            TaskStatus = task.TaskStatus
                        });
                    }
                }
                // CreatedOn is not copied in this direction.
                UnityLog unityLog = new UnityLog()
                {
                    LogID = source.VRAnalyticsLogID,
                    ClientID = source.ClientID,
                    UserPIN = Convert.ToString(source.UserPin),
                    PracticalID = source.PracticalId,
                    FPSDrop = source.FpsDrop,
                    DeviceModel = source.DeviceModel,
                    DeviceName = source.DeviceName,
                    VRDeviceModel = source.VrDeviceModel,
                    SessionDuration = source.SessionDuration,
                    EngagementTime = source.EngagementTime,
                    IsModuleCompleted = source.IsModuleCompleted,
                    TaskCompletionRate = source.TaskCompletionRate,
                    TaskSkipRate = source.TaskSkipRate,
                    ModuleID = source.ModuleId,
                    CrashReportData = crashReports,
                    LocationData = locationData,
                    AssessmentData = assessmentData,
                    StartTime = source.StartTime,
                    EndTime = source.EndTime,
                    TaskData = taskData
                };
                // The numeric UserPin is stored as its decimal string in UserPIN, e.g. 4821
                // becomes "4821"; the reverse direction parses it back with Convert.ToInt32.
                return unityLog;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
