/*
 * Builds a new log_practicals row from a local practical activity log. The client, logged-in user
 * and practical ids are parsed as GUIDs, and the times and other fields are copied unchanged.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;
using Cassandra;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Maps the whole local practical activity log to its log_practicals row.
    /// </summary>
    public class PracticalActivityLogLiteToScylla : IDataTransformer<PracticalActivityLog, PracticalLog>
    {
        private readonly SharedLiteDbService _sharedDbService;
        private readonly ISession _session;

        public PracticalActivityLogLiteToScylla(SharedLiteDbService sharedDbService, ISession session)
        {
            _sharedDbService = sharedDbService;
            _session = session;
        }

        public PracticalLog Transform(PracticalActivityLog source, List<ModifiedChanges> modifiedChanges)
        {
            // ClientID, LoggedInUser and PracticalID must be GUID text or Guid.Parse throws.
            // PackageID and ModuleID are optional, so null or "" becomes a null column through
            // ModelMapping.ToGuid, while PracticalUser is copied without parsing.
            return new PracticalLog
            {
                LogID = source.LogId,
                ClientID = Guid.Parse(source.ClientID),
                MachineID = source.MachineID,
                LoggedInUser = Guid.Parse(source.LoggedInUser),
                PracticalUser = source.PracticalUser,
                PracticalID = Guid.Parse(source.PracticalID),
                PackageID = ModelMapping.ToGuid(source.PackageID),
                ModuleID = ModelMapping.ToGuid(source.ModuleID),
                StartTime = source.StartTime,
                EndTime = source.EndTime,
                CreatedOn = source.CreatedOn
            };
        }
    }
}
