/*
 * Runs each caller's delegate against a LiteDB database opened from the configured path and
 * password, then closes it when the delegate returns, so no connection outlives one call.
 */
using SylaTor.HubSynchronization.WorkerService.Utility;
using LiteDB;


namespace SylaTor.HubSynchronization.WorkerService.Services
{
    public class LiteDbService
    {
        private readonly DatabaseSettings _dbSettings;

        public LiteDbService(DatabaseSettings dbSettings)
        { 
            _dbSettings = dbSettings;
        }
        public T Execute<T>(Func<ILiteDatabase, T> operation)
        {
            var connectionString = new ConnectionString
            {
                Filename = _dbSettings.LiteDb.DatabasePath,
                Password = _dbSettings.LiteDb.Password
            };

            // The database is disposed right after the delegate returns, so results must be fully
            // read inside it; a lazy query or collection handed back would outlive its connection.
            using (var db = new LiteDatabase(connectionString))
            {
                return operation(db);
            }
        }

        public void Execute(Action<ILiteDatabase> operation)
        {
            
            var connectionString = new ConnectionString
            {
                Filename = _dbSettings.LiteDb.DatabasePath,
                Password = _dbSettings.LiteDb.Password
            };


            using (var db = new LiteDatabase(connectionString))
            {
                operation(db);
            }
        }
    }
}
