/*
 * Builds the client_users row for a local user, parsing both ids as GUIDs and copying the PIN,
 * speciality and year batch unchanged.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using Cassandra;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Maps the local user to its client_users row: the client, PIN, speciality and year batch.
    /// </summary>
    public class ClientUsersLiteToScylla : IDataTransformer<User, ClientUsers>
    {
        private readonly ISession _session;

        public ClientUsersLiteToScylla(ISession session)
        {
            _session = session;
        }

        public ClientUsers Transform(User source, List<ModifiedChanges> modifiedChanges)
        {
            // Guid.Parse throws ArgumentNullException for a null ClientId or UserId and
            // FormatException for non-GUID text, so a user without a client cannot be mapped.
            return new ClientUsers
            {
                ClientID = Guid.Parse(source.ClientId),
                UserID = Guid.Parse(source.UserId),
                UserPin = source.Pin,
                Speciality = source.Speciality,
                YearBatch = source.YearBatch
            };
        }
    }
}
