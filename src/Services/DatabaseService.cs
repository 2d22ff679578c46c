/*
 * Opens one LiteDB file when constructed and keeps it open, handing out its collections until
 * Dispose closes it.
 */
using LiteDB;

namespace SylaTor.HubSynchronization.WorkerService.Services
{
    public class DatabaseService : IDisposable
    {
        private readonly LiteDatabase _liteDatabase;

        public DatabaseService(string databasePath)
        {
            _liteDatabase = new LiteDatabase($"Filename={databasePath}");
        }

        /// <summary>
        /// Callers share this one instance, which stays usable only until the service is disposed.
        /// </summary>
        public LiteDatabase Database => _liteDatabase;

        public ILiteCollection<T> GetCollection<T>(string name)
        {
            return _liteDatabase.GetCollection<T>(name);
        }

        public void Dispose()
        {
            _liteDatabase?.Dispose();
        }
    }
}
