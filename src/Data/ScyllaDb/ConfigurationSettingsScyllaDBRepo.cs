/*
 * Stores per-client configuration_settings rows in ScyllaDB through one injected ISession. Each
 * row holds blob storage and container names, a storage connection string and a module
 * installation path. Reads build a Mapper per call and run literal CQL. Insert and Update build a
 * LINQ Table over the same session and block on Execute. Delete throws NotSupportedException.
 */
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using Cassandra;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using SylaTor.HubSynchronization.ScyllaDbModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class ConfigurationSettingsScyllaDBRepo : IRepository<ConfigurationSettings>
    {
        private readonly ISession _session;
        public ConfigurationSettingsScyllaDBRepo(ISession session)
        {
            _session = session;
        }

        public void Delete(ConfigurationSettings item)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<ConfigurationSettings> GetAll()
        {
            var mapper = new Mapper(_session);
            var result = mapper.Fetch<ConfigurationSettings>("SELECT * FROM configuration_settings");
            // AsQueryable only wraps the rows already fetched, so any further filtering by the
            // caller runs in memory rather than in CQL.
            return result.AsQueryable();
        }

        public ConfigurationSettings GetObject(string id)
        {
            var mapper = new Mapper(_session);
            // The id is the client ID as text, and Guid.Parse throws on a string that is not a
            // GUID. A client with no settings row yields null.
            var result = mapper.FirstOrDefault<ConfigurationSettings>("SELECT * FROM configuration_settings WHERE client_id=?", Guid.Parse(id));
            return result;
        }

        public void Insert(ConfigurationSettings item)
        {
            var table = new Table<ConfigurationSettings>(_session);
            // Only these five properties are copied into the row. Inserting with an existing
            // ClientID replaces those columns.
            var obj = new ConfigurationSettings
            {
                ClientID = item.ClientID,
                BlobStorageName = item.BlobStorageName,
                BlobContainerName = item.BlobContainerName,
                StorageConnectionString = item.StorageConnectionString,
                ModuleInstallationPath=item.ModuleInstallationPath,
            };
            table.Insert(obj).Execute();
        }

        public void Update(ConfigurationSettings item)
        {

            var table = new Table<ConfigurationSettings>(_session);
            // Rewrites the four settings columns of the row whose client_id equals the item's
            // ClientID. ClientID serves only as the match and is left unchanged.
            var cqlUpdate = table
                    .Where(c => c.ClientID == item.ClientID)
                    .Select(u => new ConfigurationSettings
                    {
                        BlobStorageName = item.BlobStorageName,
                        BlobContainerName = item.BlobContainerName,
                        StorageConnectionString = item.StorageConnectionString,
                        ModuleInstallationPath = item.ModuleInstallationPath,
                    })
                    .Update();
            cqlUpdate.Execute();

        }
    }
}
