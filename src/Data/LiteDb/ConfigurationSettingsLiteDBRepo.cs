/*
 * Stores and reads the client's local configuration documents in the LiteDB collection
 * "ConfigurationSettings". It offers no update or delete path.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class ConfigurationSettingsLiteDBRepo : IRepository<ConfigurationSettings>
    {
        private readonly ILiteCollection<ConfigurationSettings> _settings;
        private readonly LiteDatabase _liteDb;
        public ConfigurationSettingsLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _settings = _liteDb.GetCollection<ConfigurationSettings>("ConfigurationSettings");
        }

        public IEnumerable<ConfigurationSettings> GetAll()
        {
            return _settings.FindAll();
        }

        /// <summary>
        /// ClientID is not the document key, so repeated Insert calls for one client leave several
        /// documents. This returns the first match, or null when none matches.
        /// </summary>
        public ConfigurationSettings GetObject(string id)
        {
            return _settings.Find(s => s.ClientID == id).FirstOrDefault();
        }

        public void Insert(ConfigurationSettings item)
        {
            _settings.Insert(item);
        }
    }
}
