/*
 * Merges a cloud clients row into the stored local client. The stored document is fetched under
 * the shared database lock, or a new one is made, and then every mapped field is overwritten from
 * the row. The database handle is disposed before any field is copied, and the result is returned
 * unsaved, so nothing here writes it back.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;
using SylaTor.HubSynchronization.WorkerService.Data.LiteDb;
using SylaTor.HubSynchronization.WorkerService.Repositories;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Brings the clients row onto the local client, or onto a new one when there is no local
    /// copy. The row is read whole, so every field takes the cloud's value.
    /// </summary>
    public class ClientScyllaToLite : IDataTransformer<Clients, Client>
    {
        private readonly SharedLiteDbService _sharedDbService;

        public ClientScyllaToLite(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }

        public Client Transform(Clients source, List<ModifiedChanges> modifiedChanges)
        {
            var destination = _sharedDbService.Execute(db =>
            {
                IRepository<Client> repository = new ClientLiteDBRepo(db);
                // A miss gives null, and the fallback sets only ClientID, so any field this method
                // does not set stays at its default.
                return repository.GetObject(source.ClientID);
            }) ?? new Client { ClientID = source.ClientID };
            destination.Name = source.Name;
            destination.Type = source.Type;
            destination.Address = ModelMapping.ToLocal(source.Address);
            // Contacts and machines are rebuilt as new lists that replace the local ones entirely;
            // a null list in the row clears the local list to null.
            destination.Contacts = source.Contacts?.Select(c => new LiteDbModel.ContactPerson
            {
                Name = c.Name,
                Title = c.Title,
                Email = c.Email,
                Numbers = ModelMapping.ToLocal(c.Numbers)
            }).ToList();
            destination.Machines = source.Machines?.Select(m => new LiteDbModel.Machine
            {
                MachineID = m.MachineID,
                Name = m.Name,
                Type = m.Type,
                IsActive = m.IsActive
            }).ToList();
            destination.IsActive = source.IsActive;
            destination.IsDeleted = source.IsDeleted;
            destination.CreatedBy = source.CreatedBy == null ? null : new LiteDbModel.CreatedBy
            {
                UserId = Convert.ToString(source.CreatedBy.Item1),
                System = source.CreatedBy.Item2
            };
            destination.CreatedOn = source.CreatedOn;
            // Only the user id survives, because the local model has no field for the tuple's
            // system part; ModelMapping.ToCloudUpdatedBy sends that part back as null.
            destination.UpdatedBy = source.UpdatedBy != null ? Convert.ToString(source.UpdatedBy.Item1) : null;
            destination.UpdatedOn = source.UpdatedOn;
            return destination;
        }
    }
}
