/*
 * Looks up the local user by the row's UserID and overwrites only its client, PIN, speciality and
 * year batch, making a new user when none is stored.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;
using SylaTor.HubSynchronization.WorkerService.Data.LiteDb;
using SylaTor.HubSynchronization.WorkerService.Repositories;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Brings a client_users row onto the local user: its client, PIN, speciality and year batch.
    /// The local copy keeps everything else, its document key included.
    /// </summary>
    public class ClientUsersScyllaToLite : IDataTransformer<ClientUsers, User>
    {
        private readonly SharedLiteDbService _sharedDbService;

        public ClientUsersScyllaToLite(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }

        public User Transform(ClientUsers source, List<ModifiedChanges> modifiedChanges)
        {
            var destination = _sharedDbService.Execute(db =>
            {
                IRepository<User> repository = new UserLiteDBRepository(db);
                // Convert.ToString gives a Guid's default lowercase, hyphenated text, and this
                // form is the lookup key.
                return repository.GetObject(Convert.ToString(source.UserID));
            }) ?? new User { UserId = Convert.ToString(source.UserID) };
            // The client id is stored in the same lowercase, hyphenated text form as the user id.
            destination.ClientId = Convert.ToString(source.ClientID);
            destination.Pin = source.UserPin;
            destination.Speciality = source.Speciality;
            destination.YearBatch = source.YearBatch;
            return destination;
        }
    }
}
