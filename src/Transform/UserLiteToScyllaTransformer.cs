/*
 * Builds a new users row from every field of a local user. The id is parsed as a GUID, and
 * FullName, Address, Contacts and the created/updated-by values are converted into cloud types.
 * Everything else, the password fields included, is copied unchanged.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;
using Cassandra;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Maps the whole local user to its users row; the row is written whole, so modifiedChanges
    /// is not needed.
    /// </summary>
    public class UserLiteToScyllaTransformer : IDataTransformer<User, Users>
    {
        private readonly SharedLiteDbService _sharedDbService;
        private readonly ISession _session;

        public UserLiteToScyllaTransformer(SharedLiteDbService sharedDbService, ISession session)
        {
            _sharedDbService = sharedDbService;
            _session = session;
        }

        public Users Transform(User source, List<ModifiedChanges> modifiedChanges)
        {
            // UserId must be GUID text or Guid.Parse throws. A null FullName, Address or Contacts
            // stays null. The updater goes out as (id, null) because the local model stores no
            // updater system, and a null or empty UpdatedBy becomes null.
            return new Users
            {
                UserID = Guid.Parse(source.UserId),
                UserName = source.UserName,
                Email = source.Email,
                Password = source.Password,
                LastPassword = source.LastPassword,
                FullName = source.FullName == null ? null : new ScyllaDbModel.FullName
                {
                    FirstName = source.FullName.FirstName,
                    LastName = source.FullName.LastName
                },
                Title = source.Title,
                Type = source.Type,
                Roles = source.Roles,
                Address = ModelMapping.ToCloud(source.Address),
                Contacts = ModelMapping.ToCloud(source.Contacts),
                IsActive = source.IsActive,
                IsDeleted = source.IsDeleted,
                IsLocked = source.IsLocked,
                IsTermsAccepted = source.IsTermsAccepted,
                IsUserGuide = source.IsUserGuide,
                LastLogin = source.LastLogin,
                CreatedBy = ModelMapping.ToCloud(source.CreatedBy),
                CreatedOn = source.CreatedOn,
                UpdatedBy = ModelMapping.ToCloudUpdatedBy(source.UpdatedBy),
                UpdatedOn = source.UpdatedOn
            };
        }
    }
}
