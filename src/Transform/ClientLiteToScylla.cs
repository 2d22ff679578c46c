/*
 * Builds a new clients row from a local client, field by field. Nested contacts and machines
 * become new cloud objects, while the address, contact numbers and created/updated-by values go
 * through ModelMapping, so null parts stay null.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Maps the whole local client, with its contacts and machines, to its clients row.
    /// </summary>
    public class ClientLiteToScylla : IDataTransformer<Client, Clients>
    {
        private readonly SharedLiteDbService _sharedDbService;

        public ClientLiteToScylla(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }

        /// <summary>
        /// Every column is filled from the local client, whatever modifiedChanges lists.
        /// </summary>
        public Clients Transform(Client source, List<ModifiedChanges> modifiedChanges)
        {
            // Guid.Parse inside ModelMapping.ToCloud and ToCloudUpdatedBy throws when a creator or
            // updater id is not a GUID, which fails the whole mapping; the updater's system always
            // goes out as null.
            return new Clients
            {
                ClientID = source.ClientID,
                Name = source.Name,
                Type = source.Type,
                Address = ModelMapping.ToCloud(source.Address),
                Contacts = source.Contacts?.Select(c => new ScyllaDbModel.ContactPerson
                {
                    Name = c.Name,
                    Title = c.Title,
                    Email = c.Email,
                    Numbers = ModelMapping.ToCloud(c.Numbers)
                }).ToList(),
                Machines = source.Machines?.Select(m => new ScyllaDbModel.Machine
                {
                    MachineID = m.MachineID,
                    Name = m.Name,
                    Type = m.Type,
                    IsActive = m.IsActive
                }).ToList(),
                IsActive = source.IsActive,
                IsDeleted = source.IsDeleted,
                CreatedBy = ModelMapping.ToCloud(source.CreatedBy),
                CreatedOn = source.CreatedOn,
                UpdatedBy = ModelMapping.ToCloudUpdatedBy(source.UpdatedBy),
                UpdatedOn = source.UpdatedOn
            };
        }
    }
}
