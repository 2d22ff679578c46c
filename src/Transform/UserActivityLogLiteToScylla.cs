/*
 * Builds a new log_users row from a local user activity log, copying the log id, machine, action
 * and creation time unchanged.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;
using Cassandra;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Maps the whole local user activity log to its log_users row.
    /// </summary>
    public class UserActivityLogLiteToScylla : IDataTransformer<UserActivityLog, UserLog>
    {
        private readonly SharedLiteDbService _sharedDbService;
        private readonly ISession _session;

        public UserActivityLogLiteToScylla(SharedLiteDbService sharedDbService, ISession session)
        {
            _sharedDbService = sharedDbService;
            _session = session;
        }

        public UserLog Transform(UserActivityLog source, List<ModifiedChanges> modifiedChanges)
        {
            // ClientID and UserID must be GUID text or Guid.Parse throws; ModuleID is optional,
            // and null or "" maps to a null column through ModelMapping.ToGuid.
            return new UserLog
            {
                LogID = source.UserActivityLogID,
                ClientID = Guid.Parse(source.ClientID),
                UserID = Guid.Parse(source.UserID),
                ModuleID = ModelMapping.ToGuid(source.ModuleID),
                MachineID = source.MachineID,
                Action = source.Action,
                CreatedOn = source.CreatedOn
            };
        }
    }
}
