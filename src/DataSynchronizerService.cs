/*
 * Runs a two-way synchronization between a local LiteDB store and a ScyllaDB keyspace as a hosted
 * background service, once at start-up and then every twelve hours. SyncData checks that the
 * internet is reachable, reads the client and machine IDs from the configuration database, and
 * takes the machine's last sync time from the cloud. It then pushes local sync-log entries to
 * cloud tables in batches and pulls cloud sync-log entries into LiteDB by table name. Finally it
 * records each pushed entry in the cloud log, adding a pending copy for every other machine of the
 * client. Per-entity handlers read, convert and write one entity each, either awaiting the write
 * or queuing it in the shared tasks list that the batch loops drain, while package entries rebuild
 * a folder, topic and practical tree whose sort orders are kept in a dictionary on the instance.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Cassandra;
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.WorkerService.Data.LiteDb;
using SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using SylaTor.HubSynchronization.WorkerService.Services;
using SylaTor.HubSynchronization.WorkerService.Transform;
using SylaTor.HubSynchronization.WorkerService.Utility;
using LiteDB;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SylaTor.HubSynchronization.Service;
using System.Net.Http;
using Area = SylaTor.HubSynchronization.LiteDbModel.Area;
using Module = SylaTor.HubSynchronization.LiteDbModel.Module;

namespace SylaTor.HubSynchronization.WorkerService;

public class DataSynchronizerService : BackgroundService
{
    private readonly ILogger<DataSynchronizerService> _logger;
    /// <summary>
    /// Every local read and write goes through this service's ExecuteAsync, which runs the given
    /// delegate with a LiteDatabase and hands back the delegate's result.
    /// </summary>
    private readonly SharedLiteDbService _sharedDbService;
    /// <summary>
    /// Holds the repeating timer created in ExecuteAsync; keeping the reference on the instance
    /// stops the timer from being garbage collected while the service runs.
    /// </summary>
    private System.Threading.Timer _timer;
    private TimeSpan _firstRunTime;
    /// <summary>
    /// Serves both as the delay before the first timer tick and as the period between ticks; the
    /// constructor sets it to twelve hours.
    /// </summary>
    private TimeSpan _interval;
    /// <summary>
    /// Number of sync-log entries passed to each batch call in both directions; 2,500 entries, for
    /// example, go through as batches of 1,000, 1,000 and 500.
    /// </summary>
    private const int BatchSize = 1000;
    /// <summary>
    /// Threshold at which the batch loops await and clear the queued writes. The check runs once
    /// per entry, after that entry's handlers, so the list can hold more than five tasks when one
    /// entry queues several: with four pending, a User entry can add two and the loop then drains
    /// six.
    /// </summary>
    private const int MaxPendingTasks = 5;
    /// <summary>
    /// Holds writes queued by the per-entity handlers and by SyncActivityLogLiteToScylla; the two
    /// batch loops are the only code that awaits and clears it.
    /// </summary>
    private List<Task> tasks = new List<Task>();
    /// <summary>
    /// Opened at the start of each SyncData run and disposed in its finally block, so it is valid
    /// only during a run.
    /// </summary>
    private LiteDatabase _configLiteDb;
    private DatabaseSettings _databaseSettings;
    /// <summary>
    /// Current cloud session. SyncData and most handlers assign a freshly connected session here
    /// and dispose it in their finally blocks, so the field refers to whichever session was
    /// connected last.
    /// </summary>
    private Cassandra.ISession _session;
    /// <summary>
    /// Starts empty. Each run sets it from the configuration database, then replaces it with the
    /// first pushed entry's ClientID, or with the first local client when there is nothing to push.
    /// </summary>
    private Guid _clientID = Guid.Empty;
    private string _machineID = "";
    /// <summary>
    /// Last sync time of this machine, taken from its client_machines row, or DateTime.MinValue
    /// when there is no row. Both the push query and the pull query are built with it.
    /// </summary>
    private DateTime _lastSyncDate;
    private string _logPath;
    /// <summary>
    /// Writes the run's progress and errors to the text file under the application path set in the
    /// constructor.
    /// </summary>
    private LoggingService loggingService;
    private readonly string _storageConnectionString;
    private readonly string _connectivityUrl;
    /// <summary>
    /// Sort order for each folder and topic node built during package rebuilding, keyed by ID,
    /// title and node type. Nothing removes entries, so they persist for the instance's lifetime,
    /// and a later write for the same key replaces the earlier order.
    /// </summary>
    private readonly Dictionary<string, int> _folderOrders = new Dictionary<string, int>();
    /// <summary>
    /// Only stores settings and dependencies; no database or network connection is opened until
    /// SyncData runs.
    /// </summary>
    public DataSynchronizerService(ILogger<DataSynchronizerService> logger, DatabaseSettings dbSettings, string appPath, SharedLiteDbService sharedDbService, string storageConnectionString, string connectivityUrl = null)
    {
        _logger = logger;
        _sharedDbService = sharedDbService;
        _firstRunTime = DateTime.Now.TimeOfDay;
        _interval = TimeSpan.FromHours(12);
        _databaseSettings = dbSettings;
        // Path.Combine keeps the forward slashes of the relative part, so the log file sits in
        // logs/synchronization below appPath.
        _logPath = Path.Combine(appPath, "logs/synchronization/synchronization_log.txt");
        loggingService = new LoggingService(_logPath);
        _storageConnectionString = storageConnectionString;
        // With no connectivity URL given, the reachability check requests a public web page
        // instead.
        _connectivityUrl = connectivityUrl ?? "https://www.google.com";
    }
    /// <summary>
    /// Runs the first synchronization immediately and only then starts the timer, so the first
    /// timed run comes twelve hours after the initial run finishes. The method returns as soon as
    /// the timer exists and does not observe stoppingToken.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await SyncData();
        // The timer does not wait for the task the callback returns, so each tick starts SyncData
        // whether or not the previous run has finished. SyncData catches and logs exceptions
        // raised in its try block, so those do not escape the callback.
        _timer = new System.Threading.Timer(async _ => await SyncData(), null, _interval, _interval);
    }
    /// <summary>
    /// Steps run in a fixed order: reachability check, configuration and last-sync lookup, client
    /// ID resolution, local-to-cloud push, cloud-to-local pull, cloud log records for the pushed
    /// entries, and finally the new LastSyncedOn. The client ID must be resolved before the pull,
    /// because the pull query and the cross-machine records both use it. Any exception stops the
    /// run at that point, and the sync time is then not advanced.
    /// </summary>
    public async Task SyncData()
    {
        try
        {
            // When the check fails, the run only logs and returns; the finally block still runs.
            bool isOnline = await IsInternetAvailableAsync();
            if (!isOnline)
            {
                loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "No Internet Connection");
                return;
            }
            loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "Synchronization Started");

            // The configuration database is opened with a password; both the file name and the
            // password come from the LiteDB settings.
            var configConnectionString = new ConnectionString()
            {
                Filename = _databaseSettings.LiteDb.ConfigDBPath,
                Password = _databaseSettings.LiteDb.ConfigDBPassword
            };
            _configLiteDb = new LiteDatabase(configConnectionString);

            // One cluster is built per run and disposed when the try block ends. Sockets use
            // keep-alive and no-delay with 30-second connect and read timeouts, reconnection backs
            // off exponentially from one to ten seconds, and each local host keeps two to eight
            // connections with a 30-second heartbeat. Enum.Parse throws for a consistency name
            // that is not a ConsistencyLevel member, which ends the run in the catch block.
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .WithSocketOptions(new SocketOptions()
                       .SetKeepAlive(true)
                       .SetTcpNoDelay(true)
                       .SetConnectTimeoutMillis(30000)
                       .SetReadTimeoutMillis(30000)
                       )
                       .WithReconnectionPolicy(new ExponentialReconnectionPolicy(1000,10000))
                .WithPoolingOptions(new PoolingOptions()
                    .SetCoreConnectionsPerHost(HostDistance.Local, 2)
                    .SetMaxConnectionsPerHost(HostDistance.Local, 8)
                    .SetHeartBeatInterval(30000))
                .Build();
            // This session serves the client_machines lookup and the start of the push; the push
            // handlers replace it as they run.
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var configurationSettingsRepositoryLite = new ConfigurationSettingsLiteDBRepo(_configLiteDb);
            // Only the first configuration row is used. An empty collection makes the index throw,
            // and a missing SelectedMachine also throws, so the run ends before any data moves.
            var configData = configurationSettingsRepositoryLite.GetAll().ToList();
            _machineID = configData[0].SelectedMachine.MachineID;
            // Guid.Parse throws FormatException for text that is not a GUID, which ends the run in
            // the catch block.
            _clientID = Guid.Parse(configData[0].ClientID);

            var clientMachinesScyllaRepo = new ClientMachinesScyllaDBRepo(_session);
            // The row is looked up by client and machine. When it is absent, the sync date falls
            // back below, and the run does not create the row later.
            var clientMachines = clientMachinesScyllaRepo.GetObjectByMachineID(_clientID.ToString(), _machineID);
            if (clientMachines == null)
            {
                loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, $"ClientMachines not found for ClientID: {_clientID}, MachineID: {_machineID}. Using default sync date.");
                // DateTime.MinValue is the earliest value a DateTime can hold, so no real
                // timestamp lies before it in either direction's query.
                _lastSyncDate = DateTime.MinValue;
            }
            else
            {
                _lastSyncDate = clientMachines.LastSyncedOn;
            }

            loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "Local to Cloud Sync");
            //Local to Cloud
            var collection = await _sharedDbService.ExecuteAsync(db =>
            {
                var syncRepository = new SyncLiteDBRepository(db)
                {
                    ClientID = _clientID.ToString(),
                    MachineID = _machineID.ToString(),
                    LastSyncedOn = _lastSyncDate
                };
                return syncRepository.GetAll().ToList();
            });

            // The first pushed entry's ClientID overrides the configured value; with nothing to
            // push, the first client in the local Client collection is used, and First throws when
            // that collection is empty.
            if (collection.Count > 0)
            {
                _clientID = collection.First().ClientID;
            }
            else
            {
                // Reached only when no local entry is pending; reading the client is then the only
                // local access before the pull.
                _clientID = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Client> clientRepository = new ClientLiteDBRepo(db);
                    return Guid.Parse(clientRepository.GetAll().First().ClientID);
                });
            }

            int totalRecords = collection.Count();
            int processed = 0;

            // processed grows by the actual batch size, so the last, shorter batch ends the loop:
            // with 2,500 entries it goes 1,000, then 2,000, then 2,500.
            while (processed < totalRecords)
            {
                // Skip and Take run on the in-memory list; no database query is made here.
                var currentBatch = collection.AsQueryable().Skip(processed).Take(BatchSize).ToList();
                await ProcessBatchAsync(currentBatch);
                processed += currentBatch.Count;
            }
            loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "Cloud to Local Sync");
            //Cloud to Local
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);

            // The cloud log query receives the last sync date, the resolved client ID and this
            // machine's ID before GetAll reads the entries.
            var repo = new SyncScyllaDBRepo(_session)
            {
                LastSyncedOn = _lastSyncDate,
                ClientID = _clientID,
                 MachineID = _machineID
            };
            // Must precede the pull, because the module and package handlers download images
            // during it.
            ImageDownloader.Initialize(_storageConnectionString);
            // Materialized once, so the batching below works on a fixed snapshot of the cloud log.
            var syncActivityLogs = repo.GetAll().ToList();
            int totalRecordsScylla = syncActivityLogs.Count();
            int processedScylla = 0;

            while (processedScylla < totalRecordsScylla)
            {
                var currentBatchScylla = syncActivityLogs.AsQueryable().Skip(processedScylla).Take(BatchSize).ToList();
                // Same batching as the push: up to 1,000 entries per call, counted by the real
                // batch size.
                await ProcessBatchScyllaToLiteAsync(currentBatchScylla);
                processedScylla += currentBatchScylla.Count;
            }

            loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "Cross Machine Analytics Sync [Client ID : " + _clientID.ToString() + "]");
            //Cross Machine Analytics Data
            await SyncActivityLogLiteToScylla(collection);

            // Only an existing row gets the new time; without one, the next run again starts from
            // DateTime.MinValue. The time stamped is the local clock at the end of the run.
            if (clientMachines != null)
            {
                clientMachines.LastSyncedOn = DateTime.Now;
                clientMachinesScyllaRepo.Update(clientMachines);
            }

            loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "Synchronization Completed");

        }
        catch (Exception ex)
        {
            // Errors from any step are logged with an empty entry ID. Because the LastSyncedOn
            // update is skipped, the next run starts again from the previous sync date.
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, Guid.Empty, ex);
        }
        finally
        {
            // Both are disposed even when the run returned early or failed; the cluster itself is
            // disposed by its using declaration.
            _configLiteDb?.Dispose();
            _session?.Dispose();
        }
    }

    /// <summary>
    /// Pushes one batch of local sync-log entries. Each entry's handler is awaited in turn before
    /// the next entry is dispatched.
    /// </summary>
    private async Task ProcessBatchAsync(List<SyncActivityLog> syncActivityLogs)
    {
        foreach (SyncActivityLog item in syncActivityLogs)
        {
            // Dispatch uses the local table name. A User entry feeds both the users and the
            // client_users tables; a name not listed here is skipped without any write.
            switch (item.TableName)
            {
                // The users write comes first. Both handlers read the same local user separately.
                case "User":
                    await ProcessUserLiteToScylla(item);
                    await ProcessClientUsersLiteToScylla(item);
                    break;
                case "PracticalActivityLog":
                    await ProcessPracticalActivityLogLiteToScylla(item);
                    break;
                case "UserActivityLog":
                    await ProcessUserActivityLogLiteToScylla(item);
                    break;
                case "Client":
                    await ProcessClientLiteToScylla(item);
                    break;
                case "VRAnalytics":
                    await ProcessVRAnalyticsLiteToScylla(item);
                    break;
            }
            // Queued writes are awaited once MaxPendingTasks or more are pending, and whatever is
            // left is awaited after the loop.
            if (tasks.Count < MaxPendingTasks) continue;
            await Task.WhenAll(tasks);
            tasks.Clear();
        }
        // Awaits whatever the last entries queued. The list is not cleared here, so finished tasks
        // stay in it and are awaited again, already complete, by the next drain.
        await Task.WhenAll(tasks);
    }
    /// <summary>
    /// Reads the local user named by the entry, checks whether the cloud already has it, transforms
    /// it with the entry's changed properties and queues an insert or an update. Errors are logged
    /// with the entry's ID, and nothing is queued.
    /// </summary>
    private async Task ProcessUserLiteToScylla(SyncActivityLog syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            // Each entry opens a cluster and session of its own; the session is stored in
            // _session, where the queued insert or update reads it.
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var user = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<User> repository = new UserLiteDBRepository(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            IRepository<Users> scyllaRepo = new UserScyllaDBRepository(_session);
            var userData = scyllaRepo.GetObject(syncActivityLog.EntityID);
            IDataTransformer<User, Users> service = new UserLiteToScyllaTransformer(_sharedDbService, _session);
            // The transformer receives the entry's ModifiedChanges along with the local user.
            var transformedUser = service.Transform(user, syncActivityLog.ModifiedChanges);
            // The cloud lookup by the entry's entity ID decides between insert and update.
            if (userData == null)
            {
                // InsertUserItemAsync calls the cloud repository before its first await, so the
                // cloud write runs inside this call while the session is still open; only the
                // local log update can finish later.
                tasks.Add(InsertUserItemAsync(transformedUser, syncActivityLog));
            }
            else tasks.Add(UpdateUserItemAsync(transformedUser, syncActivityLog));
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    /// <summary>
    /// Writes the user to the cloud, then writes the sync-log entry back to the local store. If the
    /// cloud insert throws, the local entry is left as it was and the error is logged with its ID.
    /// </summary>
    private async Task InsertUserItemAsync(Users users, SyncActivityLog syncLogItem)
    {
        try
        {
            IRepository<Users> scyllaRepo = new UserScyllaDBRepository(_session);
            scyllaRepo.Insert(users);
            // The entry object is written back as read; this method changes none of its fields.
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
        }
        catch (Exception ex) {
            // Logged with the sync-log entry ID, so a failed write can be traced to its entry.
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    private async Task UpdateUserItemAsync(Users users, SyncActivityLog syncLogItem)
    {
        try
        {
            IRepository<Users> scyllaRepo = new UserScyllaDBRepository(_session);
            scyllaRepo.Update(users);
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    /// <summary>
    /// Mirrors the user handler for the client_users table, but looks up the cloud row by the local
    /// user's UserId rather than by the entry ID. The insert and update it queues do not touch the
    /// local sync-log entry; the users path writes that back.
    /// </summary>
    private async Task ProcessClientUsersLiteToScylla(SyncActivityLog syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var user = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<User> repository = new UserLiteDBRepository(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            IRepository<ClientUsers> scyllaRepo = new ClientUsersScyllaDBRepo(_session);
            // A user missing locally leaves user null, and UserId then throws; the error is
            // logged, and nothing is queued for client_users.
            var userData = scyllaRepo.GetObject(user.UserId);
            // This transformer takes the session only, without the shared local store.
            IDataTransformer<User, ClientUsers> service = new ClientUsersLiteToScylla(_session);
            var transformedUser = service.Transform(user, syncActivityLog.ModifiedChanges);
            if (userData == null)
            {
                tasks.Add(InsertClientUsersItemAsync(transformedUser, syncActivityLog));
            }
            else tasks.Add(UpdateClientUsersItemAsync(transformedUser, syncActivityLog));
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    /// <summary>
    /// Contains no await, so the cloud insert completes inside the call and the task added to the
    /// list is already finished.
    /// </summary>
    private async Task InsertClientUsersItemAsync(ClientUsers clientUsers, SyncActivityLog syncLogItem)
    {
        try
        {
            IRepository<ClientUsers> scyllaRepo = new ClientUsersScyllaDBRepo(_session);
            // The repository call is synchronous, so any exception surfaces here and is logged
            // with the entry ID.
            scyllaRepo.Insert(clientUsers);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    /// <summary>
    /// Same synchronous shape as the insert: the update finishes before the task is returned, and
    /// only the cloud row changes.
    /// </summary>
    private async Task UpdateClientUsersItemAsync(ClientUsers clientUsers, SyncActivityLog syncLogItem)
    {
        try
        {
            IRepository<ClientUsers> scyllaRepo = new ClientUsersScyllaDBRepo(_session);
            scyllaRepo.Update(clientUsers);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    /// <summary>
    /// Same pattern as the user handler, applied to practical activity logs, except that the lookup
    /// session is closed before queuing, because the queued insert and update connect their own
    /// cluster and session.
    /// </summary>
    private async Task ProcessPracticalActivityLogLiteToScylla(SyncActivityLog syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var practicalActivityLog = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<PracticalActivityLog> repository = new PracticalActivityLogLiteDBRepo(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            IRepository<PracticalLog> practicalActivityLogScyllaRepo = new PracticalActivityLogScyllaDBRepo(_session);
            var practicalActivityLogData = practicalActivityLogScyllaRepo.GetObject(syncActivityLog.EntityID);
            IDataTransformer<PracticalActivityLog, PracticalLog> service = new PracticalActivityLogLiteToScylla(_sharedDbService, _session);
            var transformedPracticalActivityLog = service.Transform(practicalActivityLog, syncActivityLog.ModifiedChanges);
            _session?.Dispose();
            if (practicalActivityLogData == null)
            {
                tasks.Add(InsertPracticalActivityLogItemAsync(transformedPracticalActivityLog, syncActivityLog));
            }
            else tasks.Add(UpdatePracticalActivityLogItemAsync(transformedPracticalActivityLog, syncActivityLog));
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    /// <summary>
    /// Opens its own cluster and session, inserts the cloud row, writes the local sync-log entry
    /// back and then disposes the session; the cluster is disposed when the method completes.
    /// </summary>
    private async Task InsertPracticalActivityLogItemAsync(PracticalLog practicalActivityLog, SyncActivityLog syncLogItem)
    {
        try
        {
            // Built per call, so each queued practical write has its own cluster.
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            IRepository<PracticalLog> scyllaRepo = new PracticalActivityLogScyllaDBRepo(_session);
            scyllaRepo.Insert(practicalActivityLog);
            // Runs after the cloud insert, so a failed insert leaves the local entry unchanged.
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
            _session.Dispose();
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    /// <summary>
    /// Identical to the insert above, except that the cloud repository updates the existing row.
    /// </summary>
    private async Task UpdatePracticalActivityLogItemAsync(PracticalLog practicalActivityLog, SyncActivityLog syncLogItem)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            IRepository<PracticalLog> scyllaRepo = new PracticalActivityLogScyllaDBRepo(_session);
            scyllaRepo.Update(practicalActivityLog);
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
            _session.Dispose();
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    /// <summary>
    /// Handles user activity logs the same way as practical logs: lookup, transform with the
    /// entry's changes, close the lookup session, then queue a write that opens its own session.
    /// </summary>
    private async Task ProcessUserActivityLogLiteToScylla(SyncActivityLog syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var userActivityLog = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<UserActivityLog> repository = new UserActivityLogLiteDBRepo(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            IRepository<UserLog> userActivityLogScyllaRepo = new UserActivityLogScyllaDBRepo(_session);
            var userActivityLogData = userActivityLogScyllaRepo.GetObject(syncActivityLog.EntityID);
            IDataTransformer<UserActivityLog, UserLog> service = new UserActivityLogLiteToScylla(_sharedDbService, _session);
            var transformedUserActivityLog = service.Transform(userActivityLog, syncActivityLog.ModifiedChanges);
            _session?.Dispose();
            if (userActivityLogData == null)
            {
                tasks.Add(InsertUserActivityLogItemAsync(transformedUserActivityLog, syncActivityLog));
            }
            else tasks.Add(UpdateUserActivityLogItemAsync(transformedUserActivityLog, syncActivityLog));
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    /// <summary>
    /// Inserts the cloud row on a dedicated session, then writes the local sync-log entry back; the
    /// session is disposed after both steps.
    /// </summary>
    private async Task InsertUserActivityLogItemAsync(UserLog userActivityLog, SyncActivityLog syncLogItem)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            IRepository<UserLog> scyllaRepo = new UserActivityLogScyllaDBRepo(_session);
            scyllaRepo.Insert(userActivityLog);
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
            _session?.Dispose();
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    /// <summary>
    /// Same as the insert, but updates the existing cloud row.
    /// </summary>
    private async Task UpdateUserActivityLogItemAsync(UserLog userActivityLog, SyncActivityLog syncLogItem)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            IRepository<UserLog> scyllaRepo = new UserActivityLogScyllaDBRepo(_session);
            scyllaRepo.Update(userActivityLog);
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
            _session?.Dispose();
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    //Client
    private async Task ProcessClientLiteToScylla(SyncActivityLog syncActivityLog)
    {
        // Client entries follow the user pattern. The transformer needs only the shared local
        // store, and the queued insert or update uses the session stored in _session.
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var client = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Client> repository = new ClientLiteDBRepo(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            IRepository<Clients> scyllaRepo = new ClientScyllaDBRepo(_session);
            var clientData = scyllaRepo.GetObject(syncActivityLog.EntityID);
            IDataTransformer<Client, Clients> service = new ClientLiteToScylla(_sharedDbService);
            var transformedClients = service.Transform(client, syncActivityLog.ModifiedChanges);
            if (clientData == null)
            {
                tasks.Add(InsertClientItemAsync(transformedClients, syncActivityLog));
            }
            else tasks.Add(UpdateClientItemAsync(transformedClients,syncActivityLog));
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    /// <summary>
    /// Writes the client to the cloud with the session in _session, then writes the local sync-log
    /// entry back and disposes that session.
    /// </summary>
    private async Task InsertClientItemAsync(Clients clients, SyncActivityLog syncLogItem)
    {
        try
        {
            IRepository<Clients> scyllaRepo = new ClientScyllaDBRepo(_session);
            scyllaRepo.Insert(clients);
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
            _session?.Dispose();
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    /// <summary>
    /// Same as the client insert, but updates the existing cloud row.
    /// </summary>
    private async Task UpdateClientItemAsync(Clients clients, SyncActivityLog syncLogItem)
    {
        try
        {
            IRepository<Clients> scyllaRepo = new ClientScyllaDBRepo(_session);
            scyllaRepo.Update(clients);
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
            _session?.Dispose();
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    //Unity Log
    private async Task ProcessVRAnalyticsLiteToScylla(SyncActivityLog syncActivityLog)
    {
        // Pushes VR analytics records. The cloud lookup uses the entry's entity ID and the
        // transformer takes the session; the insert opens its own session, while the update uses
        // the one in _session.
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var vrAnalytics = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<VRAnalytics> repository = new VRAnalyticsLiteDBRepo(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            IRepository<UnityLog> scyllaRepo = new VRAnalyticsScyllaDBRepo(_session);
            var vrAnalyticsData = scyllaRepo.GetObject(syncActivityLog.EntityID);
            IDataTransformer<VRAnalytics, UnityLog> service = new VRAnalyticsLiteToScylla(_session);
            var transformedVRAnalytics = service.Transform(vrAnalytics, syncActivityLog.ModifiedChanges);
            if (vrAnalyticsData == null)
            {
                tasks.Add(InsertVRAnalyticsItemAsync(transformedVRAnalytics, syncActivityLog));
            }
            else tasks.Add(UpdateVRAnalyticsItemAsync(transformedVRAnalytics, syncActivityLog));
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    /// <summary>
    /// Unlike the update below, opens a dedicated cluster and session for the cloud insert before
    /// writing the local entry back.
    /// </summary>
    private async Task InsertVRAnalyticsItemAsync(UnityLog vrAnalytics, SyncActivityLog syncLogItem)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            IRepository<UnityLog> scyllaRepo = new VRAnalyticsScyllaDBRepo(_session);
            scyllaRepo.Insert(vrAnalytics);
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
            _session?.Dispose();
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }
    /// <summary>
    /// Uses the session stored in _session at call time; the cloud update runs before the method's
    /// first await.
    /// </summary>
    private async Task UpdateVRAnalyticsItemAsync(UnityLog vrAnalytics, SyncActivityLog syncLogItem)
    {
        try
        {
            IRepository<UnityLog> scyllaRepo = new VRAnalyticsScyllaDBRepo(_session);
            scyllaRepo.Update(vrAnalytics);
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<SyncActivityLog> syncRepository = new SyncLiteDBRepository(db);
                syncRepository.Update(syncLogItem);
            });
            _session?.Dispose();
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
        }
    }

    /// <summary>
    /// Records each pushed entry in the cloud sync log so that other machines of the same client
    /// can pull it. For each entry it writes one record carrying the entry's own ID and status,
    /// then one record with a new ID for each other machine of the client. Example: a client with
    /// machines A, B and C and an entry from A give a record for A plus records for B and C, three
    /// inserts in all.
    /// </summary>
    private async Task SyncActivityLogLiteToScylla(List<SyncActivityLog> syncCollection)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            foreach (var item in syncCollection)
            {
                // Converts the local table name to the cloud one, for example User to users; a
                // name without a mapping becomes an empty string.
                var tableName = GetTableName(item.TableName);
                // SyncedOn is the current time, and a missing CreatedOn is also filled with the
                // current time.
                var syncLogScyllaItem = new LogSync()
                {
                    LogID = item.SyncActivityLogID,
                    ClientID = item.ClientID,
                    UserID = item.UserID,
                    EntityID = item.EntityID,
                    TableName = tableName,
                    MachineID = item.MachineID,
                    Status = item.Status,
                    ModifiedChanges = item.ModifiedChanges,
                    CreatedOn = item.CreatedOn ?? DateTime.Now,
                    LastTried = item.LastTried,
                    SyncedOn = DateTime.Now
                };
                // InsertLogSyncItemAsync has no await, so the insert finishes inside this call and
                // the added task is already complete.
                tasks.Add(InsertLogSyncItemAsync(syncLogScyllaItem));
                // The client is read from the local store by the resolved client ID. If it is
                // missing, reading Machines throws, the loop ends, and the remaining entries get
                // no records.
                await _sharedDbService.ExecuteAsync(db =>
                {
                    var clientsRepo = new ClientLiteDBRepo(db);
                    var selectedClient = clientsRepo.GetObject(_clientID.ToString());
                    // The entry's own machine is excluded, so only the other machines receive
                    // copies.
                    var filteredMachines = selectedClient.Machines.Where(m => m.MachineID != item.MachineID).ToList();
                    foreach (var machine in filteredMachines)
                    {
                        // Copies get a new log ID, status P and no LastTried or SyncedOn, unlike
                        // the entry's own record, which keeps its status and has SyncedOn set.
                        var syncLogScyllaRepItem = new LogSync()
                        {
                            LogID = Guid.NewGuid(),
                            ClientID = item.ClientID,
                            UserID = item.UserID,
                            EntityID = item.EntityID,
                            TableName = tableName,
                            MachineID = machine.MachineID,
                            Status = "P",
                            ModifiedChanges = item.ModifiedChanges,
                            CreatedOn = item.CreatedOn ?? DateTime.Now,
                            LastTried = null,
                            SyncedOn = null
                        };
                        tasks.Add(InsertLogSyncItemAsync(syncLogScyllaRepItem));
                    }
                });
            }

        }
        catch (Exception ex)
        {
            // Any failure is logged with an empty ID; records already written stay in the cloud.
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, Guid.Empty, ex);
            return;
        }
        finally { _session?.Dispose(); }
    }
    /// <summary>
    /// Writes one cloud log record with the session in _session at call time. Errors are logged
    /// with the record's ID and not rethrown.
    /// </summary>
    private async Task InsertLogSyncItemAsync(LogSync syncLogItem)
    {
        try
        {
            IRepository<LogSync> scyllaRepo = new SyncScyllaDBRepo(_session);
            scyllaRepo.Insert(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }








    //Cloud to Local
    private async Task ProcessBatchScyllaToLiteAsync(List<LogSync> syncActivityLogs)
    {
        // Pulls one batch of cloud log entries into the local store. Most handlers are awaited
        // inline, so their local writes finish before the next entry; the module handler is the
        // only one here that queues its work in tasks.
        foreach (var item in syncActivityLogs)
        {
            // Cloud table names are lower case with underscores. An unlisted name is skipped, and
            // its log entry is not written back.
            switch (item.TableName)
            {
                case "clients":
                    await ProcessClientScyllaToLite(item);
                    break;
                case "users":
                    await ProcessUserScyllaToLite(item);
                    break;
                case "client_users":
                    await ProcessClientUserScyllaToLite(item);
                    break;
                case "area_speciality":
                    await ProcessAreasScyllaToLite(item);
                    break;
                // Both package tables lead to the same full package rebuild.
                case "client_packages":
                case "package_practicals":
                    await ProcessPackagePracticalsScyllaToLite(item);
                    break;
                // Both module tables lead to the same full module rebuild.
                case "client_modules":
                case "module_practicals":
                    await ProcessModulePracticalsScyllaToLite(item);
                    break;
                case "log_unity":
                    await ProcessLogUnityScyllaToLite(item);
                    break;
                case "log_users":
                    await ProcessLogUsersScyllaToLite(item);
                    break;
                case "log_practicals":
                    await ProcessLogPracticalsScyllaToLite(item);
                    break;
            }
            // Same drain rule as the push: once five or more tasks are pending, including any left
            // over from the push, they are awaited together and the list is cleared.
            if (tasks.Count < MaxPendingTasks) continue;
            await Task.WhenAll(tasks);
            tasks.Clear();
        }
        // Waits for the last module rebuilds of the batch before the next batch is read.
        await Task.WhenAll(tasks);
    }
    /// <summary>
    /// Reads the cloud client, transforms it with the entry's changes, and inserts or updates the
    /// local client depending on whether the entity ID exists locally. The insert and update write
    /// the cloud log entry back through _session, which is still open because they are awaited
    /// before the finally block.
    /// </summary>
    private async Task ProcessClientScyllaToLite(LogSync syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var scyllaRepo = new ClientScyllaDBRepo(_session);
            var clients = scyllaRepo.GetObject(syncActivityLog.EntityID);
            IDataTransformer<Clients, Client> service = new ClientScyllaToLite(_sharedDbService);
            var clientData = service.Transform(clients, syncActivityLog.ModifiedChanges);
            var client = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Client> repository = new ClientLiteDBRepo(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            // A local client with the entity ID is updated; otherwise the transformed client is
            // inserted.
            if (client == null)
            {
                await InsertClientToLiteDbAsync(clientData, syncActivityLog);
            }
            else await UpdateClientToLiteDbAsync(clientData, syncActivityLog);
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    /// <summary>
    /// Inserts locally first, then writes the cloud log entry back; a failed local insert skips the
    /// log update and is logged with the entry ID.
    /// </summary>
    private async Task InsertClientToLiteDbAsync(Client client, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Client> repository = new ClientLiteDBRepo(db);
                repository.Insert(client);
            });
            // The LogSync object is written back as received; this method sets none of its fields.
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    private async Task UpdateClientToLiteDbAsync(Client client, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Client> repository = new ClientLiteDBRepo(db);
                repository.Update(client);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    /// <summary>
    /// Same flow as the client handler, applied to users; the transformer gets both the session and
    /// the shared local store.
    /// </summary>
    private async Task ProcessUserScyllaToLite(LogSync syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var scyllaRepo = new UserScyllaDBRepository(_session);
            var user = scyllaRepo.GetObject(syncActivityLog.EntityID);
            IDataTransformer<Users, User> service = new UserScyllaToLite(_session, _sharedDbService);
            var userData = service.Transform(user, syncActivityLog.ModifiedChanges);
            var localUser = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<User> repository = new UserLiteDBRepository(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            // Existence is checked by the entry's entity ID in the local User collection.
            if (localUser == null)
            {
                await InsertUserToLiteDbAsync(userData, syncActivityLog);
            }
            else await UpdateUserToLiteDbAsync(userData, syncActivityLog);
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    private async Task InsertUserToLiteDbAsync(User user, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<User> repository = new UserLiteDBRepository(db);
                repository.Insert(user);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    private async Task UpdateUserToLiteDbAsync(User user, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<User> repository = new UserLiteDBRepository(db);
                repository.Update(user);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    /// <summary>
    /// client_users entries also end up in the local User collection: the cloud client user is
    /// transformed into a User and inserted or updated by the entry's entity ID.
    /// </summary>
    private async Task ProcessClientUserScyllaToLite(LogSync syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var scyllaRepo = new ClientUsersScyllaDBRepo(_session);
            var clientUser = scyllaRepo.GetObject(syncActivityLog.EntityID);
            // This transformer takes only the shared local store, not the session.
            IDataTransformer<ClientUsers, User> service = new ClientUsersScyllaToLite(_sharedDbService);
            var userData = service.Transform(clientUser, syncActivityLog.ModifiedChanges);
            var localUser = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<User> repository = new UserLiteDBRepository(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            if (localUser == null)
            {
                await InsertClientUsersToLiteDbAsync(userData, syncActivityLog);
            }
            else await UpdateClientUsersToLiteDbAsync(userData, syncActivityLog);
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    private async Task InsertClientUsersToLiteDbAsync(User user, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<User> repository = new UserLiteDBRepository(db);
                repository.Insert(user);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    private async Task UpdateClientUsersToLiteDbAsync(User user, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<User> repository = new UserLiteDBRepository(db);
                repository.Update(user);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    /// <summary>
    /// Copies one cloud Unity log into a local VRAnalytics document by hand and inserts it only if
    /// no local log has the entity ID. An existing local log is left unchanged, and its cloud log
    /// entry is not written back.
    /// </summary>
    private async Task ProcessLogUnityScyllaToLite(LogSync syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var scyllaRepo = new VRAnalyticsScyllaDBRepo(_session);
            var vrAnalytics = scyllaRepo.GetObject(syncActivityLog.EntityID);
            // CreatedOn is taken from the cloud StartTime here, whereas
            // TransformUnityLogToVRAnalytics stamps the current time. A null UserPIN converts to 0
            // through Convert.ToInt32, and LocationData is always created, with null fields when
            // the cloud record has none.
            var vrAnalyticsData = new VRAnalytics
            {
                VRAnalyticsLogID = vrAnalytics.LogID,
                UserPin = Convert.ToInt32(vrAnalytics.UserPIN),
                ModuleId = vrAnalytics.ModuleID,
                PracticalId = vrAnalytics.PracticalID,
                FpsDrop = vrAnalytics.FPSDrop,
                DeviceModel = vrAnalytics.DeviceModel,
                DeviceName = vrAnalytics.DeviceName,
                VrDeviceModel = vrAnalytics.VRDeviceModel,
                SessionDuration = vrAnalytics.SessionDuration,
                EngagementTime = vrAnalytics.EngagementTime,
                LocationData = new LiteDbModel.LocationData()
                {
                    Ip = vrAnalytics.LocationData?.IP,
                    City = vrAnalytics.LocationData?.City,
                    Loc = vrAnalytics.LocationData?.Loc
                },
                IsModuleCompleted = vrAnalytics.IsModuleCompleted,
                TaskCompletionRate = vrAnalytics.TaskCompletionRate,
                TaskSkipRate = vrAnalytics.TaskSkipRate,
                ClientID = vrAnalytics.ClientID,
                StartTime = vrAnalytics.StartTime,
                EndTime = vrAnalytics.EndTime,
                CreatedOn = vrAnalytics.StartTime
            };
            // These loops add to the document's own lists and do not check the cloud lists for
            // null; a null list throws, and the entry is logged as an error.
            foreach (var item in vrAnalytics.CrashReportData)
            {
                vrAnalyticsData.CrashReportData.Add(new LiteDbModel.CrashData()
                {
                    LogType = item.LogType,
                    Message = item.Message,
                    SceneName = item.SceneName,
                    StackTrace = item.StackTrace,
                    Time = item.Time
                });
            }
            foreach (var item in vrAnalytics.AssessmentData)
            {
                vrAnalyticsData.AssessmentData.Add(new LiteDbModel.AssessmentData()
                {
                    QuizName = item.QuizName,
                    ScorePercent = item.ScorePercent
                });
            }
            foreach (var item in vrAnalytics.TaskData)
            {
                vrAnalyticsData.TaskData.Add(new LiteDbModel.TaskData()
                {
                    TaskName = item.TaskName,
                    TaskStatus = item.TaskStatus
                });
            }

            // The local check runs after the copy is built, so the cloud read happens even when
            // the log already exists.
            var log = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<VRAnalytics> repository = new VRAnalyticsLiteDBRepo(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            if (log == null)
            {
                await InsertVRAnalyticsToLiteDbAsync(vrAnalyticsData, syncActivityLog);
            }
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    private async Task InsertVRAnalyticsToLiteDbAsync(VRAnalytics vrAnalytics, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<VRAnalytics> repository = new VRAnalyticsLiteDBRepo(db);
                repository.Insert(vrAnalytics);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    /// <summary>
    /// Copies one cloud user log into a local UserActivityLog and inserts it only when the entity
    /// ID is not already stored locally.
    /// </summary>
    private async Task ProcessLogUsersScyllaToLite(LogSync syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var scyllaRepo = new UserActivityLogScyllaDBRepo(_session);
            var userActivityLog = scyllaRepo.GetObject(syncActivityLog.EntityID);
            // Convert.ToString turns a null ID into an empty string, whereas
            // TransformUserLogToUserActivityLog leaves a null ModuleID as null.
            var userActivityLogData = new UserActivityLog
            {
                UserActivityLogID = userActivityLog.LogID,
                ClientID = Convert.ToString(userActivityLog.ClientID),
                UserID = Convert.ToString(userActivityLog.UserID),
                Action = userActivityLog.Action,
                MachineID = userActivityLog.MachineID,
                ModuleID = Convert.ToString(userActivityLog.ModuleID),
                CreatedOn = userActivityLog.CreatedOn
            };
            var log = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<UserActivityLog> repository = new UserActivityLogLiteDBRepo(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            if (log == null)
            {
                await InsertUserActivityLogToLiteDbAsync(userActivityLogData, syncActivityLog);
            }
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    private async Task InsertUserActivityLogToLiteDbAsync(UserActivityLog userActivityLog, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<UserActivityLog> repository = new UserActivityLogLiteDBRepo(db);
                repository.Insert(userActivityLog);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    /// <summary>
    /// Copies one cloud practical log into a local PracticalActivityLog; like the other log
    /// handlers, it only inserts.
    /// </summary>
    private async Task ProcessLogPracticalsScyllaToLite(LogSync syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var scyllaRepo = new PracticalActivityLogScyllaDBRepo(_session);
            var practicalActivityLog = scyllaRepo.GetObject(syncActivityLog.EntityID);
            // IDs are converted with Convert.ToString, so a null PackageID becomes an empty string
            // here but stays null in TransformPracticalLogToPracticalActivityLog.
            var practicalActivityLogData = new PracticalActivityLog
            {
                LogId = practicalActivityLog.LogID,
                LoggedInUser = Convert.ToString(practicalActivityLog.LoggedInUser),
                PracticalUser = practicalActivityLog.PracticalUser,
                PracticalID = Convert.ToString(practicalActivityLog.PracticalID),
                PackageID = Convert.ToString(practicalActivityLog.PackageID),
                ClientID = Convert.ToString(practicalActivityLog.ClientID),
                ModuleID = Convert.ToString(practicalActivityLog.ModuleID),
                MachineID = practicalActivityLog.MachineID,
                StartTime = practicalActivityLog.StartTime,
                EndTime = practicalActivityLog.EndTime,
                CreatedOn = practicalActivityLog.CreatedOn
            };
            var log = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<PracticalActivityLog> repository = new PracticalActivityLogLiteDBRepo(db);
                return repository.GetObject(syncActivityLog.EntityID);
            });
            if (log == null)
            {
                await InsertPracticalActivityLogToLiteDbAsync(practicalActivityLogData, syncActivityLog);
            }
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    private async Task InsertPracticalActivityLogToLiteDbAsync(PracticalActivityLog practicalActivityLog, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<PracticalActivityLog> repository = new PracticalActivityLogLiteDBRepo(db);
                repository.Insert(practicalActivityLog);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    /// <summary>
    /// Handles area_speciality entries, whose entity ID is either an area ID or an area and
    /// speciality pair joined by '~'. When the first changed property is IsDeleted, the local area,
    /// or one of its specialities, is deleted; otherwise the cloud area is transformed and inserted
    /// or updated locally.
    /// </summary>
    private async Task ProcessAreasScyllaToLite(LogSync syncActivityLog)
    {
        try
        {
            var areaID = "";

            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var scyllaRepo = new AreaSpecialityScyllaDBRepo(_session);
            string specialityID;
            // For example, A1~S7 gives area A1 here; an entity ID without '~' is used whole as the
            // area ID.
            if (syncActivityLog.EntityID.Contains('~'))
            {
                areaID = syncActivityLog.EntityID.Split('~')[0];
                specialityID = syncActivityLog.EntityID.Split('~')[1];
            }
            else
            {
                areaID = syncActivityLog.EntityID;
            }
            var area = scyllaRepo.GetObject(areaID);

            // Only the first change is inspected. An empty change list throws here, so the entry
            // is logged as an error and left unprocessed.
            if (syncActivityLog.ModifiedChanges[0].PropertyName == "IsDeleted")
            {
                var areaData = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Area> repository = new AreaLiteDBRepo(db);
                    return repository.GetObject(areaID);
                });
                await DeleteAreasFromLiteDbAsync(areaData, syncActivityLog);
            }
            else
            {
                // The transformer receives the cloud area and all the entry's changes; the local
                // lookup by area ID then decides between insert and update.
                IDataTransformer<AreaSpeciality, Area> service = new AreasScyllaToLite(_sharedDbService);
                var areaData = service.Transform(area, syncActivityLog.ModifiedChanges);
                var localArea = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Area> repository = new AreaLiteDBRepo(db);
                    return repository.GetObject(areaID);
                });
                if (localArea == null)
                {
                    await InsertAreasToLiteDbAsync(areaData, syncActivityLog);
                }
                else await UpdateAreasToLiteDbAsync(areaData, syncActivityLog);
            }
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { _session?.Dispose(); }
    }
    /// <summary>
    /// Inside one local delegate, rebuilds the area's speciality list from the cloud rows for the
    /// area, inserting one active Speciality per row and then the area itself. A new cluster and
    /// session are then opened to write the cloud log entry back.
    /// </summary>
    private async Task InsertAreasToLiteDbAsync(Area area, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Area> localAreaRepo = new AreaLiteDBRepo(db);
                IRepository<Speciality> localSpecialityRepo = new SpecialityLiteDBRepo(db);
                // The transformed area's speciality list is replaced, so only specialities from
                // the cloud rows end up on the inserted area.
                area.Speciality = new List<Speciality>();
                var scyllaRepo = new AreaSpecialityScyllaDBRepo(_session);
                // Splitting on '~' takes the area part, and an ID without '~' comes back whole, so
                // both entity ID forms work. This cloud query runs inside the local delegate with
                // the caller's session.
                var areaSpecialities = scyllaRepo.GetAllByArea(syncLogItem.EntityID.Split('~')[0]).ToList();
                foreach (var item in areaSpecialities)
                {
                    //Speciality logic
                    Speciality speciality = new Speciality
                    {
                        SpecialityID = item.SpecialityID.ToString(),
                        Title = item.SpecialityName,
                        IsActive = true
                    };
                    localSpecialityRepo.Insert(speciality);
                    area.Speciality.Add(speciality);
                }
                // The area is inserted last, after every speciality it references.
                localAreaRepo.Insert(area);
            });
            // The caller's session stays in use until here; this step replaces _session with a
            // newly connected one for the log update.
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    /// <summary>
    /// Updates the local area, then applies SpecialityName changes to the local Speciality
    /// collection; the loop ignores other property names. Each change's NewValue is an ID,
    /// optionally followed by '~' and a title.
    /// </summary>
    private async Task UpdateAreasToLiteDbAsync(Area area, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Area> localAreaRepo = new AreaLiteDBRepo(db);
                // The area is updated before its specialities, so a failure in the loop below
                // leaves the area already changed.
                localAreaRepo.Update(area);
                // Same entity ID split as the caller: the area ID is the part before '~', or the
                // whole ID.
                var filterId = "";
                if (syncLogItem.EntityID.Contains('~'))
                {
                    filterId = syncLogItem.EntityID.Split('~')[0];
                }
                else {
                    filterId = syncLogItem.EntityID;
                }
                        var selectedArea = localAreaRepo.GetObject(filterId);
                IRepository<Speciality> localSpecialityRepo = new SpecialityLiteDBRepo(db);
                // Loaded once before the loop, so a speciality inserted by an earlier change is
                // not in this list when a later change names the same ID.
                var specialities = localSpecialityRepo.GetAll().ToList();
                foreach (var item in syncLogItem.ModifiedChanges)
                {
                    // Example: NewValue S7~Cardiology gives ID S7 and title Cardiology; a plain S7
                    // gives S7 for both.
                    var idToFilter = item.NewValue.Split('~')[0];
                    var title = item.NewValue.Contains("~") ? item.NewValue.Split("~")[1] : item.NewValue;
                    if (item.PropertyName == "SpecialityName")
                    {
                        // exists is true when the speciality id is already held locally. In that
                        // case the else branch renames and reactivates it; otherwise a new
                        // speciality is inserted.
                        bool exists = specialities.Exists(x => x.SpecialityID == idToFilter);
                        if (!exists)
                        {
                            Speciality speciality = new Speciality
                            {
                                SpecialityID = idToFilter,
                                Title = title,
                                IsActive = true
                            };
                            localSpecialityRepo.Insert(speciality);
                        }
                        else
                        {
                            // The speciality is looked up in the selected area's own list. One
                            // that exists locally but is not listed on this area makes Find return
                            // null, the delegate throws, and the cloud log entry is not written
                            // back.
                            var filteredSpeciality = selectedArea.Speciality.Find(x => x.SpecialityID == idToFilter).SpecialityID;
                            var selectedSpeciality = localSpecialityRepo.GetObject(filteredSpeciality);
                            selectedSpeciality.Title = title;
                            selectedSpeciality.IsActive = true;
                            localSpecialityRepo.Update(selectedSpeciality);
                        }
                    }
                }
            });
            // Uses the caller's session, unlike insert and delete, which connect a new one for
            // this step.
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    
    /// <summary>
    /// Deletes one speciality when the entity ID carries one, or otherwise the whole area together
    /// with every speciality the cloud lists for it, then writes the cloud log entry back on a new
    /// session. The area passed in comes from the local store; when it is missing, the delegate
    /// throws and the error is logged.
    /// </summary>
    private async Task DeleteAreasFromLiteDbAsync(Area area, LogSync syncLogItem)
    {
        try
        {
            var areaID = "";
            var specialityID = "";

            // Same split as the caller, but the speciality ID is kept here; it stays empty for a
            // plain area ID.
            if (syncLogItem.EntityID.Contains('~'))
            {
                areaID = syncLogItem.EntityID.Split('~')[0];
                specialityID = syncLogItem.EntityID.Split('~')[1];
            }
            else
            {
                areaID = syncLogItem.EntityID;
            }

            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Area> localAreaRepo = new AreaLiteDBRepo(db);
                IRepository<Speciality> localSpecialityRepo = new SpecialityLiteDBRepo(db);
                var scyllaRepo = new AreaSpecialityScyllaDBRepo(_session);
                // A1~S7 takes this branch: speciality S7 is deleted from the Speciality collection
                // and removed from area A1's list, and the area is updated.
                if (!string.IsNullOrEmpty(specialityID))
                {
                    var speciality = localSpecialityRepo.GetObject(specialityID);
                    localSpecialityRepo.Delete(speciality);
                    var listedSpeciality = area.Speciality.Find(s => s.SpecialityID == specialityID);
                    area.Speciality.Remove(listedSpeciality);
                    localAreaRepo.Update(area);
                }
                else
                {
                    // For a plain area ID, the speciality IDs come from the cloud rows for the
                    // area, not from the area's local list.
                    var areaSpecialities = scyllaRepo.GetAllByArea(areaID).ToList();
                    foreach (var item in areaSpecialities)
                    {
                        var speciality = localSpecialityRepo.GetObject(item.SpecialityID.ToString());

                        localSpecialityRepo.Delete(speciality);
                    }
                    // The area document is removed after every speciality the cloud lists for it.
                    localAreaRepo.Delete(area);
                }
            });
            // A new cluster and session are used for the log write-back, replacing the one in
            // _session.
            using var cluster = Cluster.Builder()
               .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
               .WithPort(_databaseSettings.ScyllaDb.Port)
               .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
               .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
               .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
            
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    /// <summary>
    /// Queues the module rebuild instead of awaiting it, so it counts toward MaxPendingTasks in the
    /// pull loop. The rebuild runs inline until its first await, then continues while later entries
    /// are processed.
    /// </summary>
    private async Task ProcessModulePracticalsScyllaToLite(LogSync syncActivityLog)
    {
        try
        {
            // The try only covers starting the task; the rebuild catches and logs its own errors.
            tasks.Add(AddModulePracticalToLiteDbAsync(syncActivityLog));
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
    }

    /// <summary>
    /// Replaces the local module named by the entry with one rebuilt from all of the module's cloud
    /// practical rows, then downloads the module's images and writes the cloud log entry back.
    /// </summary>
    private async Task AddModulePracticalToLiteDbAsync(LogSync syncActivityLog)
    {
        // Held in a local variable rather than _session, so other handlers that reassign _session
        // while this task is pending do not change the session it uses.
        Cassandra.ISession session = null;
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            // The part before '~' is the module ID; an entity ID without '~' is used whole.
            var moduleID = syncActivityLog.EntityID.Split("~")[0]; // Get module ID from sync log
            var practicalScyllaRepo = new ModulePracticalsScyllaDBRepo(session);
            // Sorting by PracticalID fixes which row comes first, and that first row supplies
            // every module-level field below.
            var modulePracticalsList = practicalScyllaRepo.GetAllByModuleID(moduleID)
                .OrderBy(m => m.PracticalID)
                .ToList();
            var clientModulesScyllaRepo = new ClientModulesScyllaDBRepo(session);
            // The client ID comes from the log entry, not from the run's resolved client ID.
            var clientModules = clientModulesScyllaRepo.GetAll(syncActivityLog.ClientID.ToString()).ToList();
            ClientModules module = null;
            // A module ID that is not a GUID, or a module absent from the client's list, leaves
            // module null, and reading ExpiresOn then throws before anything local changes.
            if (Guid.TryParse(moduleID, out Guid moduleGuid))
            {
                module = clientModules.FirstOrDefault(x => x.ModuleID == moduleGuid);
            }
            var moduleExpiryDate = module.ExpiresOn;
            // The old module and its practicals are deleted, and the new ones inserted, within one
            // delegate call.
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Speciality> localSpecialityRepo = new SpecialityLiteDBRepo(db);
                var specialities = localSpecialityRepo.GetAll().ToList();
                IRepository<Module> localModuleRepo = new ModuleLiteDBRepo(db);
                var oldModule = localModuleRepo.GetObject(moduleID);
                IRepository<Practical> practicalRepo = new PracticalLiteDBRepo(db);

                // Delete module and practicals columns from db if exist
                if (oldModule != null)
                {
                    foreach (var item in oldModule.Practicals)
                    {
                        var practicalToDelete = practicalRepo.GetObject(item.PracticalID);
                        practicalRepo.Delete(practicalToDelete);
                    }
                    localModuleRepo.Delete(oldModule);

                }

                // An empty cloud list makes this index throw after the deletes above have run.
                // CreatedBy and UpdatedBy take the first tuple element, and a missing UpdatedOn
                // becomes DateTime.MinValue.
                var module = new Module
                {
                    ModuleID = Convert.ToString(modulePracticalsList[0].ModuleID),
                    BuildName = modulePracticalsList[0].BuildInfo.Name,
                    Version = Convert.ToString(modulePracticalsList[0].BuildInfo.Version),
                    SpaceRequired = Convert.ToString(modulePracticalsList[0].BuildInfo.SizeInMB),
                    CreatedBy = modulePracticalsList[0].CreatedBy != null ? Convert.ToString(modulePracticalsList[0].CreatedBy.Item1) : null,
                    CreatedOn = modulePracticalsList[0].CreatedOn,
                    Description = modulePracticalsList[0].Description,
                    ImageURL = modulePracticalsList[0].ImageURL,
                    IsActive = modulePracticalsList[0].IsActive,
                    Overview = modulePracticalsList[0].Overview,
                    Title = modulePracticalsList[0].Title,
                    ExpiryDate = moduleExpiryDate,
                    Practicals = new List<Practical>(),
                    UpdatedBy = modulePracticalsList[0].UpdatedBy != null ? Convert.ToString(modulePracticalsList[0].UpdatedBy.Item1) : null,
                    UpdatedOn = modulePracticalsList[0].UpdatedOn ?? DateTime.MinValue
                };
                // Each cloud row becomes one practical, inserted in the Practical collection and
                // appended to the module's list, in PracticalID order.
                foreach (var modulePractical in modulePracticalsList)
                {
                    var practical = new Practical
                    {
                        PracticalID = modulePractical.PracticalID.ToString(),
                        CreatedBy = modulePractical.CreatedBy != null ? Convert.ToString(modulePractical.CreatedBy.Item1) : null,
                        CreatedOn = modulePractical.CreatedOn,
                        Description = modulePractical.PracticalDescription,
                        Order = modulePractical.PracticalOrder,
                        Title = modulePractical.PracticalTitle,
                        Module = moduleID,
                        UpdatedBy = modulePractical.UpdatedBy != null ? Convert.ToString(modulePractical.UpdatedBy.Item1) : null,
                        UpdatedOn = modulePractical.UpdatedOn ?? DateTime.MinValue,
                        IsDeleted = modulePractical.IsDeleted
                    };
                    practicalRepo.Insert(practical);
                    module.Practicals.Add(practical);
                }
                // The module is inserted only after all of its practicals.
                localModuleRepo.Insert(module);

            });
            // Images are fetched after the local write and before the log update, so a download
            // that throws leaves the cloud log entry not written back.
            await ImageDownloader.DownloadImagesAsync(moduleID);



            
            // Written back with this method's own session before the finally block disposes it.
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(session); //Update Log Sync
            syncRepository.Update(syncActivityLog);
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { session?.Dispose(); }
    }

    /// <summary>
    /// Applies one module_practicals entry whose entity ID has the form module~practical. It reads
    /// that single cloud row and then either creates both the module and the practical, adds the
    /// practical to an existing module, or updates both from the entry's changes, linking the
    /// module to matching local specialities in each case.
    /// </summary>
    private async Task AddModulePracticalToLiteDbAsyncOld(LogSync syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            var moduleID = syncActivityLog.EntityID.Split("~")[0];
            // An entity ID without '~' makes this index throw.
            var practicalID = syncActivityLog.EntityID.Split("~")[1];

            IRepository<ModulePracticals> scyllaRepo = new ModulePracticalsScyllaDBRepo(_session);
            var modulePracticals = scyllaRepo.GetObject(syncActivityLog.EntityID);
            var clientModulesScyllaRepo = new ClientModulesScyllaDBRepo(_session);
            var clientModules = clientModulesScyllaRepo.GetAll(syncActivityLog.ClientID.ToString()).ToList();
            ClientModules module = null;
            if (Guid.TryParse(moduleID, out Guid moduleGuid))
            {
                module = clientModules.FirstOrDefault(x => x.ModuleID == moduleGuid);
            }
            var moduleExpiryDate = module.ExpiresOn;
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Speciality> localSpecialityRepo = new SpecialityLiteDBRepo(db);
                var specialities = localSpecialityRepo.GetAll().ToList();
                IRepository<Module> repository = new ModuleLiteDBRepo(db);
                var module = repository.GetObject(moduleID);
                IRepository<Practical> localPracticalRepo = new PracticalLiteDBRepo(db);
                Practical practical = new Practical();
                if (module != null)
                {
                    // Takes the practical from the module's own list; it stays a new empty
                    // Practical when there is no module.
                    practical = module.Practicals == null ? new Practical() : module.Practicals.FirstOrDefault(p => p.PracticalID == practicalID);
                }
                var selectedPractical = localPracticalRepo.GetObject(practicalID);
                // First branch: neither the module nor the practical exists locally, so both are
                // created from the cloud row, and the module is attached to every local speciality
                // whose ID matches one in the row.
                if (module == null && selectedPractical == null)
                {
                    selectedPractical = new Practical()
                    {
                        PracticalID = practicalID,
                        CreatedBy = Convert.ToString(modulePracticals.CreatedBy.Item1),
                        CreatedOn = modulePracticals.CreatedOn,
                        Description = modulePracticals.PracticalDescription,
                        Order = modulePracticals.PracticalOrder,
                        Title = modulePracticals.PracticalTitle,
                        Module = moduleID
                    };
                    localPracticalRepo.Insert(selectedPractical);
                    module = new Module()
                    {
                        ModuleID = Convert.ToString(modulePracticals.ModuleID),
                        BuildName = modulePracticals.BuildInfo.Name,
                        Version = Convert.ToString(modulePracticals.BuildInfo.Version),
                        SpaceRequired = Convert.ToString(modulePracticals.BuildInfo.SizeInMB),
                        CreatedBy = Convert.ToString(modulePracticals.CreatedBy.Item1),
                        CreatedOn = modulePracticals.CreatedOn,
                        Description = modulePracticals.Description,
                        ImageURL = modulePracticals.ImageURL,
                        IsActive = modulePracticals.IsActive,
                        Overview = modulePracticals.Overview,
                        Title = modulePracticals.Title,
                        ExpiryDate = moduleExpiryDate
                    };
                    if (module.Practicals == null)
                    {
                        module.Practicals = new List<Practical>();
                    }
                    module.Practicals.Add(selectedPractical);

                    //Module
                    repository.Insert(module);
                    //Module Speciality
                    foreach (var sp in modulePracticals.Specialities)
                    {
                        // Item2 of each speciality tuple is compared as a string with the local
                        // SpecialityID; unmatched specialities are skipped.
                        var spData = specialities.Find(s => s.SpecialityID == sp.Item2.ToString());
                        if (spData != null)
                        {
                            spData.Module.Add(module);
                            localSpecialityRepo.Update(spData);
                        }
                    }

                }
                else if (module != null && selectedPractical == null)
                {
                    // Second branch: the module exists but the practical does not, so module-level
                    // changes are applied, a new practical is inserted and appended, and the
                    // module is updated.
                    foreach (var item in syncActivityLog.ModifiedChanges)
                    {
                        switch (item.PropertyName)
                        {
                            case "Description":
                                module.Description = item.NewValue;
                                break;
                            case "ImageURL":
                                module.ImageURL = item.NewValue;
                                break;
                            case "IsActive":
                                // Convert.ToBoolean accepts True or False in any letter case and
                                // throws for other text.
                                module.IsActive = Convert.ToBoolean(item.NewValue);
                                break;
                            case "IsDeleted":
                                module.IsDeleted = Convert.ToBoolean(item.NewValue);
                                break;
                            case "Overview":
                                module.Overview = item.NewValue;
                                break;
                            case "Title":
                                module.Title = item.NewValue;
                                break;
                            case "BuildInfo.Name":
                                module.BuildName = item.NewValue;
                                break;
                            case "BuildInfo.Version":
                                module.Version = item.NewValue;
                                break;
                            case "BuildInfo.SizeInMB":
                                module.SpaceRequired = item.NewValue;
                                break;
                            case "UpdatedBy":
                                module.UpdatedBy = item.NewValue;
                                break;
                            case "UpdatedOn":
                                module.UpdatedOn = Convert.ToDateTime(item.NewValue);
                                break;
                            default: break;
                        }
                    }
                    selectedPractical = new Practical()
                    {
                        PracticalID = practicalID,
                        CreatedBy = Convert.ToString(modulePracticals.CreatedBy.Item1),
                        CreatedOn = modulePracticals.CreatedOn,
                        Description = modulePracticals.PracticalDescription,
                        Order = modulePracticals.PracticalOrder,
                        Title = modulePracticals.PracticalTitle,
                        Module = moduleID
                    };
                    localPracticalRepo.Insert(selectedPractical);
                    module.Practicals.Add(selectedPractical);
                    repository.Update(module);
                    //Module Speciality
                    foreach (var sp in modulePracticals.Specialities)
                    {
                        var spData = specialities.Find(s => s.SpecialityID == sp.Item2.ToString());
                        if (spData != null)
                        {
                            spData.Module.Add(module);
                            localSpecialityRepo.Update(spData);
                        }
                    }
                }
                else
                {
                    // Third branch: changes are applied to the module and to the practical found
                    // in the module's list; PracticalOrder goes through Convert.ToInt32, which
                    // throws for text that is not a number.
                    foreach (var item in syncActivityLog.ModifiedChanges)
                    {
                        switch (item.PropertyName)
                        {
                            case "Description":
                                module.Description = item.NewValue;
                                break;
                            case "ImageURL":
                                module.ImageURL = item.NewValue;
                                break;
                            case "IsActive":
                                module.IsActive = Convert.ToBoolean(item.NewValue);
                                break;
                            case "Overview":
                                module.Overview = item.NewValue;
                                break;
                            case "Title":
                                module.Title = item.NewValue;
                                break;
                            case "BuildInfo.Name":
                                module.BuildName = item.NewValue;
                                break;
                            case "BuildInfo.Version":
                                module.Version = item.NewValue;
                                break;
                            case "BuildInfo.SizeInMB":
                                module.SpaceRequired = item.NewValue;
                                break;
                            case "PracticalDescription":
                                practical.Description = item.NewValue;
                                break;
                            case "PracticalOrder":
                                practical.Order = Convert.ToInt32(item.NewValue);
                                break;
                            case "PracticalTitle":
                                practical.Title = item.NewValue;
                                break;
                            case "PracticalID":
                                practical.PracticalID = item.NewValue;
                                break;
                            case "UpdatedBy":
                                module.UpdatedBy = item.NewValue;
                                break;
                            case "UpdatedOn":
                                module.UpdatedOn = Convert.ToDateTime(item.NewValue);
                                break;
                            default: break;
                        }
                    }
                    // The separately loaded local practical is the one written back and appended
                    // to the module's list.
                    localPracticalRepo.Update(selectedPractical);
                    module.Practicals.Add(selectedPractical);
                    repository.Update(module);
                    //Module Speciality
                    foreach (var sp in modulePracticals.Specialities)
                    {
                        var spData = specialities.Find(s => s.SpecialityID == sp.Item2.ToString());
                        if (spData != null)
                        {
                            spData.Module.Add(module);
                            localSpecialityRepo.Update(spData);
                        }
                    }
                }
            });
            // Written back through the session in _session after the local changes.
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncActivityLog);
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { _session?.Dispose(); }

    }
    /// <summary>
    /// Rebuilds a local package from the cloud. The local package is deleted and then rebuilt from
    /// the package's practical rows when the client package is not deleted; afterwards images are
    /// downloaded and the cloud log entry is written back.
    /// </summary>
    private async Task ProcessPackagePracticalsScyllaToLite(LogSync syncActivityLog)
    {
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            // The part before '~' is the package ID; Guid.Parse in the lookup below throws if it
            // is not a GUID and the client has at least one package.
            var packageID = syncActivityLog.EntityID.Split("~")[0];


            var clientPackageScyllaRepo = new ClientPackagesScyllaDBRepo(_session);
            // ClientID comes from the log entry. The list holds every package of that client, and
            // the expiry dates are read from it.
            var clientPackageList = clientPackageScyllaRepo.GetAll(syncActivityLog.ClientID.ToString()).ToList();

            var clientPackage = clientPackageList.FirstOrDefault(x => x.PackageID == Guid.Parse(packageID));

            // Delete the existing LiteDB package
            Package packageObj = null;
            // The local package is deleted first and rebuilt from the cloud rows, which hold the
            // current values, unless the client package is deleted.
            await _sharedDbService.ExecuteAsync(
            db =>
            {
                var packageRepository = new PackageLiteDBRepo(db);
                packageObj = packageRepository.GetObject(packageID);
                if (packageObj != null)
                {
                    packageRepository.Delete(packageObj);
                }
            });
            // A package missing from the client's package list leaves clientPackage null, and
            // this line throws.
            if (clientPackage.IsDeleted == false)
            {
                // Runs synchronously, so the packages and their cloud log updates are written
                // before the images are downloaded.
                AddPackagePracticalScyllaToLite(packageID, syncActivityLog);
            }
           

            // Download images
            // Images for the package are downloaded whether or not the package was rebuilt.
            await ImageDownloader.DownloadImagesAsync(null, packageID);

            // Mark sync log as processed
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            // This write-back happens even when the rebuild inserted packages, each of which
            // already wrote the entry back.
            syncRepository.Update(syncActivityLog);
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
        finally { _session?.Dispose(); }
    }

    /// <summary>
    /// Reads every practical row of the package in one cloud query, builds the package trees from
    /// them and inserts each one locally. Errors are logged with the entry ID and not rethrown, so
    /// the caller continues with the image download.
    /// </summary>
    private void AddPackagePracticalScyllaToLite(string packageID, LogSync syncActivityLog)
    {
        try
        {
            // Uses the session in _session, which the caller connected.
            var scyllaRepo = new PackagePracticalsScyllaDBRepo(_session);

            // Get ALL package practicals in one query
            var allPackagePracticals = scyllaRepo.GetPackagePracticals(packageID).ToList();

            // Insert in Litedb
            var insertPackages = BuildPackagesFromPracticals(allPackagePracticals, syncActivityLog);
            // Blocking on Result runs the whole build synchronously. Each package is then written
            // before the entry's session is closed.
            foreach (var package in insertPackages.Result)
            {
                // Each insert also writes the cloud log entry back, so here the entry is written
                // once per package.
                InsertPackageToLiteDbAsync(package, syncActivityLog).Wait();
            }
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
        }
    }

    /// <summary>
    /// Groups the rows into packages keyed by package GUID. Rows are processed sorted by topic
    /// order and then by practical order, so nodes are created in that sequence;
    /// SortPackageStructure then sorts the finished trees. Any exception yields an empty list, and
    /// then nothing is inserted.
    /// </summary>
    private async Task<List<Package>> BuildPackagesFromPracticals(List<PackagePracticals> allPackagePracticals, LogSync syncActivityLog)
    {
        try
        {
            var packages = new Dictionary<Guid, Package>();

            // Example: rows with (topic, practical) orders (2,1), (1,3) and (1,1) are processed as
            // (1,1), (1,3), (2,1).
            var orderedPackagePracticals = allPackagePracticals
                .OrderBy(p => p.TopicOrder)
                .ThenBy(p => p.PracticalOrder)
                .ToList();

            foreach (var packagePractical in orderedPackagePracticals)
            {
                // ProcessPackagePractical has no await, so each call completes before it returns
                // and rows are handled strictly one after another.
                await ProcessPackagePractical(packagePractical, packages, syncActivityLog.ClientID);
            }

            // Sort the final structure to ensure proper ordering
            foreach (var package in packages.Values)
            {
                SortPackageStructure(package);
            }

            Console.WriteLine($"Built {packages.Count} packages from practicals with proper ordering");
            return packages.Values.ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error building packages from practicals: {ex.Message}");
            // The caller inserts nothing for an empty list, so the package deleted earlier is not
            // replaced in this run.
            return new List<Package>();
        }
    }

    /// <summary>
    /// Adds one cloud practical row to its package, creating the package on the first row with that
    /// package ID. Failures are written to the console and swallowed, so one bad row is left out
    /// while the rest continue.
    /// </summary>
    private async Task ProcessPackagePractical(PackagePracticals packagePractical,
                                         Dictionary<Guid, Package> packages, Guid clientID)
    {
        try
        {
            var packageId = packagePractical.PackageID;
            var topicId = packagePractical.TopicID;
            var practicalId = packagePractical.PracticalID;

            Console.WriteLine($"Processing: Package {packageId}, Topic '{packagePractical.TopicTitle}' (order: {packagePractical.TopicOrder}), " +
                             $"Practical '{packagePractical.PracticalTitle}' (order: {packagePractical.PracticalOrder})");

            // Get or create package
            if (!packages.TryGetValue(packageId, out var package))
            {
                // For a new package, the area and speciality names come from the cloud
                // area_speciality row keyed by the first speciality tuple, for example A1~S7; a
                // missing row gives Unknown Area and Unknown Speciality. An empty Specialities
                // list throws, and the row is left out.
                var areaRepo = new AreaSpecialityScyllaDBRepo(_session);
                var areaSpecData = areaRepo.GetObject(packagePractical.Specialities[0].Item1 + "~" + packagePractical.Specialities[0].Item2);


                var clientPackageScyllaRepo = new ClientPackagesScyllaDBRepo(_session);
                // The client's package list is queried once per new package, not once per row, to
                // read the expiry date.
                var clientPackageList = clientPackageScyllaRepo.GetAll(clientID.ToString()).ToList();

                // A package that is not in the client's list leaves clientPackage null, and
                // ExpiresOn then throws for this practical.
                var clientPackage = clientPackageList.FirstOrDefault(x => x.PackageID == packageId);

                package = new Package
                {
                    PackageID = packageId.ToString(),
                    Title = packagePractical.Title ?? "Unknown Package",
                    Description = packagePractical.Description ?? "",
                    ImageURL = packagePractical.ImageURL,
                    IsActive = packagePractical.IsActive,
                    CreatedOn = packagePractical.CreatedOn,
                    CreatedBy = packagePractical.CreatedBy != null ? packagePractical.CreatedBy.Item1.ToString() : "",
                    Area = areaSpecData?.AreaName ?? "Unknown Area",
                    Speciality = areaSpecData?.SpecialityName ?? "Unknown Speciality",
                    Children = new List<PackageFolder>(),
                    ExpiresOn = clientPackage.ExpiresOn
                };
                // Later rows with the same package ID reuse this object through the dictionary.
                packages[packageId] = package;
                Console.WriteLine($"Created new package: {package.Title}");
            }

            // Get module ID for practical
            var modulePracticalsScyllaRepo = new ModulePracticalsScyllaDBRepo(_session);
            // The practical's module comes from a cloud lookup by practical ID; when none is
            // found, reading ModuleID throws and the practical is left out.
            var modulePractical = modulePracticalsScyllaRepo.GetModuleByPractical(practicalId.ToString());

            

            // Create practical
            var practical = new Practical
            {
                PracticalID = practicalId.ToString(),
                Title = packagePractical.PracticalTitle ?? packagePractical.Title ?? "Unknown Practical",
                Description = packagePractical.PracticalDescription ?? packagePractical.Description ?? "",
                Order = packagePractical.PracticalOrder,
                Module = modulePractical.ModuleID.ToString(),
                CreatedOn = packagePractical.CreatedOn,
                CreatedBy = packagePractical.CreatedBy != null ? packagePractical.CreatedBy.Item1.ToString() : "",
                UpdatedOn = packagePractical.UpdatedOn ?? DateTime.MinValue,
                UpdatedBy = packagePractical.UpdatedBy != null ? packagePractical.UpdatedBy.Item1.ToString() : "",
                IsDeleted = packagePractical.IsDeleted
            };

            // Add practical to package structure with proper ordering
            AddPracticalToPackageStructure(package, packagePractical, practical);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error processing package practical {packagePractical.PackageID}~{packagePractical.TopicID}~{packagePractical.PracticalID}: {ex.Message}");
            // Don't throw - continue processing other practicals
        }
    }

    /// <summary>
    /// Places one practical under its topic, creating the folder chain of its TopicPath and the
    /// topic node as needed. Folders are matched by title within each level and topics by TopicID,
    /// and a practical ID is added to a topic only once.
    /// </summary>
    private void AddPracticalToPackageStructure(Package package, PackagePracticals packagePractical, Practical practical)
    {
        try
        {
            // Navigate/create topic folder structure - NO automatic sorting here
            var currentFolders = package.Children;
            PackageFolder parentFolder = null;

            // Create nested folder structure from topic path
            if (packagePractical.TopicPath != null && packagePractical.TopicPath.Any())
            {
                // Example: a path of Basics (order 1) and Cardio (order 2) yields Basics at the
                // top with Cardio inside it, and the topic goes into Cardio's children; a second
                // practical with the same path reuses both folders.
                var orderedFolders = packagePractical.TopicPath.OrderBy(f => f.PathOrder).ToList();

                foreach (var folder in orderedFolders)
                {
                    // Matching by title means that two path entries with the same title at the
                    // same level share one folder, and the order recorded for it is the one seen
                    // first.
                    var existingFolder = currentFolders.FirstOrDefault(f =>
                        f.Title == folder.Title && f.NodeType == "Folder");

                    if (existingFolder == null)
                    {
                        // Folders get a new random ID each time a tree is built, so their IDs
                        // change whenever a package is rebuilt.
                        existingFolder = new PackageFolder
                        {
                            PackageFolderID = Guid.NewGuid().ToString(),
                            Title = folder.Title,
                            NodeType = "Folder",
                            Children = new List<PackageFolder>(),
                            Practicals = new List<Practical>()
                        };

                        // Store the order for this folder but don't sort yet
                        SetFolderOrder(existingFolder, folder.PathOrder);
                        currentFolders.Add(existingFolder);
                        Console.WriteLine($"Created folder: {folder.Title} with order: {folder.PathOrder}");
                    }

                    parentFolder = existingFolder;
                    // Descends one level, so the next path entry, or the topic, is looked up among
                    // this folder's children.
                    currentFolders = parentFolder.Children;
                }
            }

            // Create topic node
            var topicNode = currentFolders.FirstOrDefault(f =>
                f.PackageFolderID == packagePractical.TopicID.ToString() && f.NodeType == "Topic");

            // A topic is identified by TopicID and node type at the current level; the same topic
            // under a different path becomes a separate node.
            if (topicNode == null)
            {
                // The topic node keeps the TopicID as its ID, unlike folders, so its ID stays the
                // same across rebuilds.
                topicNode = new PackageFolder
                {
                    PackageFolderID = packagePractical.TopicID.ToString(),
                    Title = packagePractical.TopicTitle ?? "Unknown Topic",
                    NodeType = "Topic",
                    Children = new List<PackageFolder>(),
                    Practicals = new List<Practical>()
                };

                // Store order but don't sort yet
                SetFolderOrder(topicNode, packagePractical.TopicOrder);
                currentFolders.Add(topicNode);
                Console.WriteLine($"Created topic: {packagePractical.TopicTitle} with order: {packagePractical.TopicOrder}");
            }

            // Add practical to the topic's practicals list
            if (!topicNode.Practicals.Any(p => p.PracticalID == practical.PracticalID))
            {
                // A repeated row for the same practical in the same topic is dropped by the check
                // above, keeping the first.
                topicNode.Practicals.Add(practical);
                Console.WriteLine($"Added practical: {practical.Title} (order: {practical.Order}) to topic: {topicNode.Title}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error adding practical to package structure: {ex.Message}");
            // Don't throw - continue processing
        }
    }

    /// <summary>
    /// Records a node's order for the final sort. The key joins ID, title and node type, for
    /// example T1_Intro_Topic, so each folder's random ID keeps its key distinct.
    /// </summary>
    private void SetFolderOrder(PackageFolder folder, int order)
    {
        var key = $"{folder.PackageFolderID}_{folder.Title}_{folder.NodeType}";
        _folderOrders[key] = order;
    }

    // Final sorting method to ensure proper ordering after all data is processed
    private void SortPackageStructure(Package package)
    {
        // Sorts the top level of a package: folders before topics, then by recorded order, then by
        // title, recursing into every child. Example: a topic with order 1 and folders with orders
        // 2 and 1 end up as folder 1, folder 2, topic 1.
        try
        {
            // A null or empty Children list leaves the package unchanged.
            if (package.Children?.Any() == true)
            {
                package.Children = package.Children
                    .OrderBy(c => c.NodeType == "Folder" ? 0 : 1) // Folders first
                    .ThenBy(c => GetFolderOrder(c))
                    .ThenBy(c => c.Title)
                    .ToList();

                // Recursively sort all folders and their children
                foreach (var folder in package.Children)
                {
                    SortFolderStructure(folder);
                }
            }

            Console.WriteLine($"Sorted package structure for: {package.Title}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error sorting package structure: {ex.Message}");
        }
    }

    /// <summary>
    /// Sorts one node's children with the same keys as the top level, recurses into them, and sorts
    /// the node's practicals by Order and then by title; exceptions are written to the console, not
    /// rethrown.
    /// </summary>
    private void SortFolderStructure(PackageFolder folder)
    {
        try
        {
            // Sort children folders/topics
            if (folder.Children?.Any() == true)
            {
                folder.Children = folder.Children
                    .OrderBy(c => c.NodeType == "Folder" ? 0 : 1) // Folders first
                    .ThenBy(c => GetFolderOrder(c))
                    .ThenBy(c => c.Title)
                    .ToList();

                // Recursively sort child folders
                foreach (var childFolder in folder.Children)
                {
                    SortFolderStructure(childFolder);
                }
            }

            // Sort practicals within this folder/topic
            if (folder.Practicals?.Any() == true)
            {
                // Ties in Order fall back to alphabetical title order.
                folder.Practicals = folder.Practicals
                    .OrderBy(p => p.Order)
                    .ThenBy(p => p.Title)
                    .ToList();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error sorting folder structure for {folder.Title}: {ex.Message}");
        }
    }
    /// <summary>
    /// A node without a recorded order counts as 0, so it sorts ahead of nodes of the same kind
    /// with positive orders.
    /// </summary>
    private int GetFolderOrder(PackageFolder folder)
    {
        var key = $"{folder.PackageFolderID}_{folder.Title}_{folder.NodeType}";
        return _folderOrders.TryGetValue(key, out int order) ? order : 0;
    }
    /// <summary>
    /// Inserts the package locally, then writes the cloud log entry back with the session in
    /// _session; errors are logged with the entry ID.
    /// </summary>
    private async Task InsertPackageToLiteDbAsync(Package package, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Package> repository = new PackageLiteDBRepo(db);
                repository.Insert(package);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    /// <summary>
    /// Same as the insert, except that the existing local package is updated.
    /// </summary>
    private async Task UpdatePackageToLiteDbAsync(Package package, LogSync syncLogItem)
    {
        try
        {
            await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<Package> repository = new PackageLiteDBRepo(db);
                repository.Update(package);
            });
            IRepository<LogSync> syncRepository = new SyncScyllaDBRepo(_session);
            syncRepository.Update(syncLogItem);
        }
        catch (Exception ex) {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
        }
    }
    


    //Cross Machine Sync
    private async Task SyncCrossMachineAnalyticsData(Guid clientID)
    {
        // Pulls analytics, practical and user activity logs of the client in _clientID from the
        // cloud into the local store, inserting only logs whose ID is not yet stored. For each
        // kind, an empty local collection triggers a full read of the client's logs, and a
        // non-empty one runs the query that also takes the last sync date.
        try
        {
            using var cluster = Cluster.Builder()
                .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                .WithPort(_databaseSettings.ScyllaDb.Port)
                .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                .WithQueryOptions(new QueryOptions().SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                .Build();
            _session = cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
            // Each collection is read through its own delegate call and only counted afterwards.
            var vrAnalyticsLiteData = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<VRAnalytics> repository = new VRAnalyticsLiteDBRepo(db);
                return repository.GetAll();
            });
            var practicalLiteData = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<PracticalActivityLog> repository = new PracticalActivityLogLiteDBRepo(db);
                return repository.GetAll();
            });
            var userActivityLiteData = await _sharedDbService.ExecuteAsync(db =>
            {
                IRepository<UserActivityLog> repository = new UserActivityLogLiteDBRepo(db);
                return repository.GetAll();
            });
            var vrAnalyticsScyllaRepo = new VRAnalyticsScyllaDBRepo(_session);
            List<UnityLog> vrAnalyticsLogs;
            // Example: with no local VRAnalytics yet, every log of the client is fetched; once any
            // exist, the query also receives _lastSyncDate.
            if (vrAnalyticsLiteData.Count() > 0)
            {
                vrAnalyticsLogs = vrAnalyticsScyllaRepo.GetAllForSync(_clientID, _lastSyncDate).ToList();
            }
            else
            {
                vrAnalyticsLogs = vrAnalyticsScyllaRepo.GetAllForSyncByClientID(_clientID).ToList();
            }


            var practicalActivityLogScyllaRepo = new PracticalActivityLogScyllaDBRepo(_session);
            List<PracticalLog> practicalLogs;
            if (practicalLiteData.Count() > 0)
            {
                practicalLogs = practicalActivityLogScyllaRepo.GetAllForSync(_clientID, _lastSyncDate).ToList();
            }
            else
            {
                practicalLogs = practicalActivityLogScyllaRepo.GetAllForSyncByClientID(_clientID).ToList();
            }
            var userActivityLogScyllaRepo = new UserActivityLogScyllaDBRepo(_session);
            List<UserLog> userActivityLogs;
            if (userActivityLiteData.Count() > 0)
            {
                userActivityLogs = userActivityLogScyllaRepo.GetAllForSync(_clientID, _lastSyncDate).ToList();
            }
            else
            {
                userActivityLogs = userActivityLogScyllaRepo.GetAllForSyncByClientID(_clientID).ToList();
            }


            loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "*** Sync VRAnalytics Data ***");
            // Each log is checked and inserted in its own delegate call; logs already stored
            // locally under the same ID are skipped, so repeated runs do not duplicate them.
            foreach (var log in vrAnalyticsLogs)
            {
                loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName, log.LogID);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    var vrAnalyticsLocalRepo = new VRAnalyticsLiteDBRepo(db);
                    var vrAnalyticsLog = vrAnalyticsLocalRepo.GetObject(log.LogID.ToString());
                    // A conversion error is rethrown by the transform, ends the whole method in
                    // its catch block and skips the remaining logs.
                    if (vrAnalyticsLog == null)
                    {
                        var vrAnalytics = TransformUnityLogToVRAnalytics(log, db);
                        vrAnalyticsLocalRepo.Insert(vrAnalytics);
                    }
                });
            }

            loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "*** Sync PracticalActivityLog Data ***");
            foreach (var log in practicalLogs)
            {
                loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName, log.LogID);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    var practicalActivityLocalRepo = new PracticalActivityLogLiteDBRepo(db);
                    var practicalActivityLog = practicalActivityLocalRepo.GetObject(log.LogID.ToString());
                    if (practicalActivityLog == null)
                    {
                        var practicalActivity = TransformPracticalLogToPracticalActivityLog(log, db);
                        practicalActivityLocalRepo.Insert(practicalActivity);
                    }
                });
            }
            loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "*** Sync UserActivityLog Data ***");
            foreach (var log in userActivityLogs)
            {
                loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName, log.LogID);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    var userActivityLocalRepo = new UserActivityLogLiteDBRepo(db);
                    var userActivity = userActivityLocalRepo.GetObject(log.LogID.ToString());
                    if (userActivity == null)
                    {
                        var userActivityLog = TransformUserLogToUserActivityLog(log, db);
                        userActivityLocalRepo.Insert(userActivityLog);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, Guid.Empty, ex);
        }
        finally { _session?.Dispose(); }
    }



    /// <summary>
    /// Reachability check used before each run: a GET to the connectivity URL with a five-second
    /// timeout. A success status gives true; any other status, a timeout or any other exception
    /// gives false.
    /// </summary>
    public async Task<bool> IsInternetAvailableAsync()
    {
        try
        {
            // A new HttpClient is created per call and disposed at the end of the check.
            using (HttpClient client = new HttpClient())
            {
                // A slow response counts as offline: exceeding the five-second limit raises an
                // exception, which is caught below.
                client.Timeout = TimeSpan.FromSeconds(5);
                using (HttpResponseMessage response = await client.GetAsync(_connectivityUrl))
                {
                    return response.IsSuccessStatusCode;
                }
            }
        }
        catch (Exception)
        {
            // DNS failures, refused connections, timeouts and invalid URLs all land here.
            return false;
        }
    }
    /// <summary>
    /// Maps local table names to the cloud table names used in the cloud log, which are names the
    /// pull switch recognises; for example, VRAnalytics becomes log_unity. Unlisted names give an
    /// empty string.
    /// </summary>
    public string GetTableName(string tableName)
    {
        string logName = "";
        switch (tableName)
        {
            case "Client":
                logName = "clients";
                break;
            case "User":
                logName = "users";
                break;
            case "PracticalActivityLog":
                logName = "log_practicals";
                break;
            case "UserActivityLog":
                logName = "log_users";
                break;
            case "VRAnalytics":
                logName = "log_unity";
                break;
        }
        return logName;
    }
    #region Transactional Transformations
    /// <summary>
    /// Converts a cloud Unity log into a local VRAnalytics document for the cross-machine pull.
    /// Null crash, location or assessment data in the source produce empty lists or an empty
    /// location rather than errors, and CreatedOn is the time of conversion. Errors are logged with
    /// the log ID and rethrown.
    /// </summary>
    private VRAnalytics TransformUnityLogToVRAnalytics(UnityLog source, LiteDatabase db)
    {
        try
        {
            var crashReportData = new List<LiteDbModel.CrashData>();
            if (source.CrashReportData != null)
            {
                foreach (var crashData in source.CrashReportData)
                {
                    var crashDataTarget = new LiteDbModel.CrashData
                    {
                        LogType = crashData.LogType,
                        Message = crashData.Message,
                        SceneName = crashData.SceneName,
                        StackTrace = crashData.StackTrace,
                        Time = crashData.Time
                    };
                    crashReportData.Add(crashDataTarget);
                }
            }

            var locationData = new LiteDbModel.LocationData();
            if (source.LocationData != null)
            {
                locationData.Ip = source.LocationData.IP;
                locationData.Loc = source.LocationData.Loc;
                locationData.City = source.LocationData.City;
            }

            var assessmentData = new List<LiteDbModel.AssessmentData>();
            if (source.AssessmentData != null)
            {
                foreach (var assessment in source.AssessmentData)
                {
                    var assessmentDataTarget = new LiteDbModel.AssessmentData
                    {
                        QuizName = assessment.QuizName,
                        ScorePercent = assessment.ScorePercent
                    };
                    assessmentData.Add(assessmentDataTarget);
                }
            }

            // ModuleID and PracticalID stay null when absent, through the null-conditional
            // ToString.
            var target = new VRAnalytics
            {
                VRAnalyticsLogID = source.LogID,
                UserPin = Convert.ToInt32(source.UserPIN),
                ModuleId = source.ModuleID?.ToString(),
                PracticalId = source.PracticalID?.ToString(),
                FpsDrop = source.FPSDrop,
                DeviceModel = source.DeviceModel,
                DeviceName = source.DeviceName,
                VrDeviceModel = source.VRDeviceModel,
                SessionDuration = source.SessionDuration,
                EngagementTime = source.EngagementTime,
                IsModuleCompleted = source.IsModuleCompleted,
                TaskCompletionRate = source.TaskCompletionRate,
                TaskSkipRate = source.TaskSkipRate,
                ClientID = source.ClientID,
                StartTime = source.StartTime,
                EndTime = source.EndTime,
                CrashReportData = crashReportData,
                LocationData = locationData,
                AssessmentData = assessmentData,
                CreatedOn = DateTime.Now
            };
            return target;
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, source.LogID, ex);
            // Rethrowing makes the caller's delegate fail, so the calling loop stops at this log.
            throw;
        }
    }
    /// <summary>
    /// Converts a cloud practical log for the cross-machine pull. Only PackageID is treated as
    /// optional; the other IDs are converted with ToString directly. Errors are logged and
    /// rethrown.
    /// </summary>
    private PracticalActivityLog TransformPracticalLogToPracticalActivityLog(PracticalLog source, LiteDatabase db)
    {
        try
        {
            var target = new PracticalActivityLog
            {
                LogId = source.LogID,
                LoggedInUser = source.LoggedInUser.ToString(),
                PracticalUser = source.PracticalUser,
                PracticalID = source.PracticalID.ToString(),
                PackageID = source.PackageID?.ToString(),
                ClientID = source.ClientID.ToString(),
                ModuleID = source.ModuleID.ToString(),
                MachineID = source.MachineID,
                StartTime = source.StartTime,
                EndTime = source.EndTime,
                CreatedOn = source.CreatedOn
            };
            return target;
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, source.LogID, ex);
            throw;
        }
    }
    /// <summary>
    /// Converts a cloud user log for the cross-machine pull. ModuleID is optional and stays null
    /// when absent, and CreatedOn keeps the cloud value. Errors are logged and rethrown.
    /// </summary>
    private UserActivityLog TransformUserLogToUserActivityLog(UserLog source, LiteDatabase db)
    {
        try
        {
            var target = new UserActivityLog
            {
                UserActivityLogID = source.LogID,
                UserID = source.UserID.ToString(),
                Action = source.Action,
                ClientID = source.ClientID.ToString(),
                ModuleID = source.ModuleID?.ToString(),
                MachineID = source.MachineID,
                CreatedOn = source.CreatedOn
            };
            return target;
        }
        catch (Exception ex)
        {
            loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, source.LogID, ex);
            throw;
        }
    }
    #endregion
}
