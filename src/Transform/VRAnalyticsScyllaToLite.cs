/*
 * Brings a ScyllaDB VR analytics log into the local LiteDB model. It loads the stored record by
 * log id through the shared LiteDB service. A miss builds a new VRAnalytics from the source log:
 * it copies nested crash, assessment and task lists item by item and stamps CreatedOn with the
 * local time. A hit is kept as stored, apart from the scalar fields named in the change list. On a
 * hit the source log's own fields are not read.
 */
using SylaTor.HubSynchronization.Service;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Data.LiteDb;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using SylaTor.HubSynchronization.ScyllaDbModel;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    public partial class VRAnalyticsScyllaToLite : IDataTransformer<UnityLog, VRAnalytics>
    {
        /// <summary>
        /// Must not be null: Transform uses it on every call, with no path that skips the lookup.
        /// </summary>
        private readonly SharedLiteDbService _sharedDbService;

        // Constructor for production use with SharedLiteDbService
        public VRAnalyticsScyllaToLite(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }

        public VRAnalytics Transform(UnityLog source, List<ModifiedChanges> modifiedChanges)
        {
            try
            {
                // The repository is built from the database handed to the delegate and is used
                // only inside it.
                var destination = _sharedDbService.Execute(db =>
                {
                    IRepository<VRAnalytics> liteDBRepository = new VRAnalyticsLiteDBRepo(db);
                    // Keyed by the log id in string form; a record built on a miss keeps the id
                    // itself in VRAnalyticsLogID.
                    return liteDBRepository.GetObject(Convert.ToString(source.LogID));
                });
                // A miss builds a full record from the source; a stored record is never rebuilt
                // from it, only patched below.
                if (destination == null)
                {
                    List<LiteDbModel.CrashData> crashReports = new List<LiteDbModel.CrashData>();
                    // Null source lists become empty lists here too.
                    if (source.CrashReportData != null)
                    {
                        // Each crash entry is copied field for field into the LiteDB model.
                        foreach (ScyllaDbModel.CrashData crash in source.CrashReportData)
                        {
                            LiteDbModel.CrashData crashData = new LiteDbModel.CrashData()
                            {
                                LogType = crash.LogType,
                                Message = crash.Message,
                                SceneName = crash.SceneName,
                                StackTrace = crash.StackTrace,
                                Time = crash.Time
                            };
                            crashReports.Add(crashData);
                        }
                    }
                    // The location is always an object: a missing source location leaves its Ip,
                    // Loc and City unset rather than making LocationData null.
                    LiteDbModel.LocationData locationData = new LiteDbModel.LocationData();
                    if (source.LocationData != null)
                    {
                        locationData.Ip = source.LocationData.IP;
                        locationData.Loc = source.LocationData.Loc;
                        locationData.City = source.LocationData.City;
                    }

                    List<LiteDbModel.AssessmentData> assessmentData = new List<LiteDbModel.AssessmentData>();
                    if (source.AssessmentData != null)
                    {
                        // Only the quiz name and score percent are kept for each assessment.
                        foreach (ScyllaDbModel.AssessmentData sourceAssessment in source.AssessmentData)
                        {
                            LiteDbModel.AssessmentData assessment = new LiteDbModel.AssessmentData()
                            {
                                QuizName = sourceAssessment.QuizName,
                                ScorePercent = sourceAssessment.ScorePercent
                            };
                            assessmentData.Add(assessment);
                        }
                    }

                    List<LiteDbModel.TaskData> taskData = new List<LiteDbModel.TaskData>();
                    if (source.TaskData != null)
                    {
                        // Each task keeps only its name and status.
                        foreach (ScyllaDbModel.TaskData sourceTask in source.TaskData)
                        {
                            LiteDbModel.TaskData task = new LiteDbModel.TaskData()
                            {
                                TaskName = sourceTask.TaskName,
                                TaskStatus = sourceTask.TaskStatus
                            };
                            taskData.Add(task);
                        }
                    }

                    // UserPIN text is parsed with Convert.ToInt32: "4821" gives 4821, null gives
                    // 0, and non-numeric text throws FormatException. ModuleID and PracticalID are
                    // turned into strings, and a null stays null.
                    destination = new VRAnalytics()
                        {
                            VRAnalyticsLogID = source.LogID,
                            UserPin = Convert.ToInt32(source.UserPIN),
                            ModuleId = source.ModuleID?.ToString(),
                            PracticalId = source.PracticalID?.ToString(),
                            FpsDrop = source.FPSDrop,
                            DeviceModel = source.DeviceModel,
                            DeviceName = source.DeviceName,
                            VrDeviceModel = source.VRDeviceModel,
                            SessionDuration = source.SessionDuration,
                            EngagementTime = source.EngagementTime,
                            IsModuleCompleted = source.IsModuleCompleted,
                            TaskCompletionRate = source.TaskCompletionRate,
                            TaskSkipRate = source.TaskSkipRate,
                            ClientID = source.ClientID,
                            StartTime = source.StartTime,
                            EndTime = source.EndTime,
                            CrashReportData = crashReports,
                            LocationData = locationData,
                            AssessmentData = assessmentData,
                            CreatedOn = DateTime.Now,
                            TaskData = taskData
                        };
                }
                else
                {
                    // With no change list, the stored record is returned as it was.
                    if (modifiedChanges != null)
                    {
                        foreach (var rec in modifiedChanges)
                        {
                            // Names use the ScyllaDB spellings and must match exactly; each maps
                            // to its LiteDB property, e.g. FPSDrop to FpsDrop. Any name not
                            // listed, including the nested lists and location, is ignored.
                            switch (rec.PropertyName)
                            {
                                case "UserPIN":
                                    {
                                        // Same parse as for a new record, so a null value becomes
                                        // 0.
                                        destination.UserPin = Convert.ToInt32(rec.NewValue);
                                        break;
                                    }
                                case "ModuleID":
                                    {
                                        // Ids arrive as text and are stored as given.
                                        destination.ModuleId = rec.NewValue; 
                                        break;
                                    }
                                case "PracticalID":
                                    {
                                        destination.PracticalId = rec.NewValue;
                                        break;
                                    }
                                case "FPSDrop":
                                    {
                                        // Parsing follows the current culture's number format; a
                                        // null value gives 0.
                                        destination.FpsDrop = Convert.ToSingle(rec.NewValue);
                                        break;
                                    }
                                case "DeviceModel":
                                    {
                                        // Text fields take NewValue unchanged, including null.
                                        destination.DeviceModel = rec.NewValue;
                                        break;
                                    }
                                case "DeviceName":
                                    {
                                        destination.DeviceName = rec.NewValue;
                                        break;
                                    }
                                case "VRDeviceModel":
                                    {
                                        destination.VrDeviceModel = rec.NewValue;
                                        break;
                                    }
                                case "SessionDuration":
                                    {
                                        // SessionDuration and EngagementTime use the same float
                                        // parse as FPSDrop.
                                        destination.SessionDuration = Convert.ToSingle(rec.NewValue);
                                        break;
                                    }
                                case "EngagementTime":
                                    {
                                        destination.EngagementTime = Convert.ToSingle(rec.NewValue);
                                        break;
                                    }
                                case "IsModuleCompleted":
                                    {
                                        // Convert.ToBoolean takes "True" or "false" in any casing;
                                        // other text throws FormatException.
                                        destination.IsModuleCompleted = Convert.ToBoolean(rec.NewValue);
                                        break;
                                    }
                                case "TaskCompletionRate":
                                    {
                                        // Both rates are parsed as floats, like the other
                                        // measures.
                                        destination.TaskCompletionRate = Convert.ToSingle(rec.NewValue);
                                        break;
                                    }
                                case "TaskSkipRate":
                                    {
                                        destination.TaskSkipRate = Convert.ToSingle(rec.NewValue);
                                        break;
                                    }
                                case "ClientID":
                                    {
                                        // The Guid constructor needs a well-formed GUID string;
                                        // null or malformed text throws, ending the whole
                                        // transform.
                                        destination.ClientID = new Guid(rec.NewValue);
                                        break;
                                    }
                                case "StartTime":
                                    {
                                        // A null value here becomes DateTime.MinValue rather than
                                        // clearing the field.
                                        destination.StartTime = Convert.ToDateTime(rec.NewValue);
                                        break;
                                    }
                                case "EndTime":
                                    {
                                        // EndTime alone can be cleared: null or empty text sets it
                                        // to null, and any other text is parsed as a date.
                                        destination.EndTime = !String.IsNullOrEmpty(rec.NewValue) ? Convert.ToDateTime(rec.NewValue) : null;
                                        break;
                                    }
                            }
                        }
                    }
                }
                // Returns either the new record or the stored one with the changes applied;
                // exceptions from the lookup or from parsing pass to the caller.
                return destination;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
