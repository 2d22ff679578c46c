using LiteDB;
using SylaTor.HubSynchronization.WorkerService.Utility;

namespace SylaTor.HubSynchronization.Service
{
    /// <summary>
    /// Opens the hub database in LiteDB's shared mode for each call, so the hub application can
    /// use the same file, and lets one call at a time through. Calls run on the caller's thread.
    /// </summary>
    public class SharedLiteDbService
    {
        private readonly DatabaseSettings _dbSettings;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public SharedLiteDbService(DatabaseSettings dbSettings)
        {
            _dbSettings = dbSettings;
        }

        public T Execute<T>(Func<LiteDatabase, T> operation)
        {
            _lock.Wait();
            try
            {
                return Run(operation);
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<T> ExecuteAsync<T>(Func<LiteDatabase, T> operation)
        {
            await _lock.WaitAsync();
            try
            {
                return Run(operation);
            }
            finally
            {
                _lock.Release();
            }
        }

        public Task ExecuteAsync(Action<LiteDatabase> operation)
        {
            return ExecuteAsync(db =>
            {
                operation(db);
                return true;
            });
        }

        private T Run<T>(Func<LiteDatabase, T> operation)
        {
            var connectionString = new ConnectionString
            {
                Filename = _dbSettings.LiteDb.DatabasePath,
                Password = _dbSettings.LiteDb.Password,
                Connection = ConnectionType.Shared
            };
            using (var db = new LiteDatabase(connectionString))
            {
                return operation(db);
            }
        }
    }
}
