/*
 * Builds the pieces the tests share. Hub is one machine with a temporary directory holding its
 * LiteDB hub and config databases, log folder and image folders; its Sync runs a freshly built
 * DataSynchronizerService once against them. Cloud writes, reads and truncates rows of the shared
 * keyspace through the Cassandra driver and plain SQL, and uploads blobs to development storage.
 * CutOffStorage is a local HTTP endpoint that breaks off every blob download. Test parallelization
 * is turned off for the assembly because all tests share one keyspace and the process-wide
 * XDG_DATA_HOME variable that each Hub sets.
 */
using Azure.Storage.Blobs;
using Cassandra;
using LiteDB;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;
using SylaTor.HubSynchronization.WorkerService;
using SylaTor.HubSynchronization.WorkerService.Utility;
using Machine = SylaTor.HubSynchronization.WorkerService.LiteDbModel.Machine;
using ConfigurationSettings = SylaTor.HubSynchronization.LiteDbModel.ConfigurationSettings;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HubSynchronization.Tests;

/// <summary>
/// One hub machine for a test: its own temporary hub and config databases, log folder and assets
/// folder, and the service built as Program builds it, against the stand-ins (PostgreSQL keyspace
/// "hubsync_test", Azurite, the local HTTP responder).
/// </summary>
public sealed class Hub : IDisposable
{
    /// <summary>
    /// Default connectivity URL handed to the service by Sync; a test can pass another one.
    /// </summary>
    public const string Online = "http://127.0.0.1:8089/";
    /// <summary>
    /// The HUBSYNC_TEST_KEYSPACE environment variable overrides the keyspace; both the hub settings
    /// and every Cloud connection use this value.
    /// </summary>
    public static readonly string Keyspace = Environment.GetEnvironmentVariable("HUBSYNC_TEST_KEYSPACE") ?? "hubsync_test";
    /// <summary>
    /// One fixed client id for every Hub, so separate Hub instances in a test count as machines of
    /// the same client.
    /// </summary>
    public static readonly Guid ClientID = Guid.Parse("6f1c2a9e-0d7b-4f55-9a51-1b0c2a6d7e01");

    /// <summary>
    /// A new directory per instance; every file the hub writes lives under it, and Dispose deletes
    /// it.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "hubsync-" + Guid.NewGuid().ToString("N"));
    public readonly string MachineID;
    public readonly DatabaseSettings Settings;
    public readonly SharedLiteDbService Shared;

    /// <summary>
    /// With config false, no ConfigurationSettings record is written, so the service runs without a
    /// client id or selected machine from the config database.
    /// </summary>
    public Hub(string machineID = "MACHINE-A", bool config = true)
    {
        MachineID = machineID;
        Directory.CreateDirectory(Dir);
        Settings = new DatabaseSettings
        {
            LiteDb = new LiteDbSettings
            {
                DatabasePath = Path.Combine(Dir, "hub.db"),
                Password = "hub",
                ConfigDBPath = Path.Combine(Dir, "config.db"),
                ConfigDBPassword = "config"
            },
            ScyllaDb = new ScyllaDbSettings
            {
                ContactPoint = "127.0.0.1",
                Port = 9042,
                UserName = "hubsync",
                Password = "hubsync",
                Consistency = "LocalQuorum",
                Keyspace = Keyspace
            }
        };
        // One shared LiteDB service per Hub, passed to every service Sync builds, so the Local
        // helpers and the sync work through the same instance.
        Shared = new SharedLiteDbService(Settings);
        // The variable is process-wide, so the most recently constructed Hub decides where every
        // hub's data folder lies. In the fan-out test, B is built after A, so both point into B's
        // directory.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        if (config)
        {
            // The config database is opened directly with its password and disposed by the using
            // before any service opens the same file.
            using var configDb = new LiteDatabase(new ConnectionString { Filename = Settings.LiteDb.ConfigDBPath, Password = "config" });
            configDb.GetCollection<ConfigurationSettings>("ConfigurationSettings").Insert(new ConfigurationSettings
            {
                ClientID = ClientID.ToString(),
                SelectedMachine = new Machine { MachineID = machineID, Name = machineID }
            });
        }
    }

    /// <summary>
    /// Tests look for downloaded images under these folders, which follow the data folder set
    /// through XDG_DATA_HOME.
    /// </summary>
    public string ModuleImages => Path.Combine(Dir, "data", "SylaTorHub", "Assets", "Images", "Modules");
    public string PackageImages => Path.Combine(Dir, "data", "SylaTorHub", "Assets", "Images", "Packages");

    /// <summary>
    /// Each call builds a new service and runs one SyncData pass. The storage argument defaults to
    /// the development storage connection string; CutOffStorage supplies another.
    /// </summary>
    public Task Sync(string connectivityUrl = Online, string storage = "UseDevelopmentStorage=true")
    {
        var service = new DataSynchronizerService(NullLogger<DataSynchronizerService>.Instance, Settings, Dir, Shared,
            storage, connectivityUrl);
        return service.SyncData();
    }

    public string Log
    {
        get
        {
            // A missing log file reads as an empty string. FileShare.ReadWrite lets the read
            // succeed while the file is still open for writing.
            var path = Path.Combine(Dir, "logs/synchronization/synchronization_log.txt");
            if (!File.Exists(path)) return "";
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    public T Local<T>(Func<LiteDatabase, T> operation) => Shared.Execute(operation);

    /// <summary>
    /// Wait blocks until the operation finishes, so any exception reaches the test wrapped in an
    /// AggregateException.
    /// </summary>
    public void Local(Action<LiteDatabase> operation) => Shared.ExecuteAsync(operation).Wait();

    /// <summary>The local client of this hub, holding the given machines.</summary>
    public void AddClient(params string[] machines)
    {
        // The client record uses the shared client id and one active Machine per given id.
        // AddClient(hub.MachineID) gives a client with only this machine.
        Local(db => db.GetCollection<Client>("Client").Insert(new Client
        {
            ClientID = ClientID.ToString(),
            Name = "St. Mary Hospital",
            Machines = machines.Select(m => new Machine { MachineID = m, Name = m, IsActive = true }).ToList()
        }));
    }

    /// <summary>A local change of this machine waiting to be pushed.</summary>
    public SyncActivityLog AddPending(string table, string entityID, params ModifiedChanges[] changes)
    {
        // The entry is pending ("P") and belongs to this hub's machine; calling it with no changes
        // gives an empty change list.
        var entry = new SyncActivityLog
        {
            SyncActivityLogID = Guid.NewGuid(),
            ClientID = ClientID,
            MachineID = MachineID,
            EntityID = entityID,
            TableName = table,
            Status = "P",
            ModifiedChanges = changes.ToList(),
            CreatedOn = DateTime.Now
        };
        Local(db => db.GetCollection<SyncActivityLog>("SyncActivityLog").Insert(entry));
        return entry;
    }

    public SyncActivityLog LocalEntry(Guid id) =>
        Local(db => db.GetCollection<SyncActivityLog>("SyncActivityLog").FindById(id));

    /// <summary>
    /// Loads the whole collection and filters it in memory; returns null when nothing matches.
    /// </summary>
    public T LocalOne<T>(string collection, Func<T, bool> match) =>
        Local(db => db.GetCollection<T>(collection).FindAll().FirstOrDefault(match));

    /// <summary>A pending log_sync row for this machine, as another machine or the portal leaves it.</summary>
    public LogSync AddCloudPending(string table, string entityID, params ModifiedChanges[] changes)
    {
        // The row is addressed to this hub's machine, so this hub's next Sync picks it up.
        var row = new LogSync
        {
            LogID = Guid.NewGuid(),
            ClientID = ClientID,
            MachineID = MachineID,
            EntityID = entityID,
            TableName = table,
            Status = "P",
            ModifiedChanges = changes.ToList(),
            CreatedOn = DateTime.Now
        };
        Cloud.Write(row);
        return row;
    }

    public void Dispose()
    {
        // Only an IOException, such as one from a file still held open, is ignored, leaving the
        // directory behind; any other exception reaches the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>The stand-in keyspace, reached through the project's own driver stand-in.</summary>
public static class Cloud
{
    /// <summary>
    /// Reset truncates exactly these tables, so a table missing from this list keeps its rows from
    /// one test to the next.
    /// </summary>
    private const string Tables = "areas, area_speciality, client_machines, client_modules, client_packages, clients, client_users, " +
        "configuration_settings, module_practicals, package_practicals, log_practicals, log_sync, log_users, users, log_unity";

    /// <summary>
    /// The old value defaults to null for a change that has no previous value.
    /// </summary>
    public static ModifiedChanges Change(string property, string newValue, string oldValue = null) =>
        new ModifiedChanges { PropertyName = property, NewValue = newValue, OldValue = oldValue };

    public static void Reset() => Execute("TRUNCATE " + Tables);

    /// <summary>Plain SQL on the keyspace, with positional parameters $1, $2, ...</summary>
    public static void Execute(string sql, params object[] values)
    {
        // Each value becomes an unnamed NpgsqlParameter in order, matching $1, $2 and so on in the
        // SQL.
        using var connection = new NpgsqlConnection($"Host=127.0.0.1;Port=9042;Username=hubsync;Password=hubsync;Database={Hub.Keyspace}");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddRange(values.Select(v => new NpgsqlParameter { Value = v }).ToArray());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Uses a CQL "?" placeholder through the mapper, unlike the $n form of Execute. Single throws
    /// unless exactly one row has that log id.
    /// </summary>
    public static string Status(LogSync row) =>
        Rows<LogSync>("SELECT * FROM log_sync WHERE log_id=?", row.LogID).Single().Status;

    /// <summary>
    /// Blobs are named "{id}.jpg". The container is created if missing, and an existing blob is
    /// overwritten.
    /// </summary>
    public static void UploadImage(string container, Guid id, byte[] bytes)
    {
        var client = new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient(container);
        client.CreateIfNotExists();
        client.GetBlobClient($"{id}.jpg").Upload(new BinaryData(bytes), overwrite: true);
    }

    /// <summary>
    /// Each call builds a new cluster and session; Write and Rows dispose their session with using.
    /// </summary>
    public static ISession Session() => Cluster.Builder().AddContactPoint("127.0.0.1").WithPort(9042)
        .WithCredentials("hubsync", "hubsync").Build().Connect(Hub.Keyspace);

    /// <summary>
    /// The driver's mapping of T decides the target table; the user-defined types must be
    /// registered first, or rows holding them cannot be mapped.
    /// </summary>
    public static void Write<T>(T row)
    {
        using var session = Session();
        DefineTypes(session);
        new Cassandra.Data.Linq.Table<T>(session).Insert(row).Execute();
    }

    public static List<T> Rows<T>(string cql, params object[] args)
    {
        using var session = Session();
        DefineTypes(session);
        return new Cassandra.Mapping.Mapper(session).Fetch<T>(cql, args).ToList();
    }

    // The repositories register the user-defined types on their sessions; building them does so
    // here too.
    private static void DefineTypes(ISession session)
    {
        new SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb.ClientScyllaDBRepo(session);
        new SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb.SyncScyllaDBRepo(session);
        new SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb.VRAnalyticsScyllaDBRepo(session);
        new SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb.ModulePracticalsScyllaDBRepo(session);
        new SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb.PackagePracticalsScyllaDBRepo(session);
    }
}

/// <summary>A blob endpoint whose connection drops after the first bytes of every blob.</summary>
public sealed class CutOffStorage : IDisposable
{
    /// <summary>
    /// A free port is found by binding a TcpListener to port 0, reading the port it got, and
    /// stopping it before HttpListener claims it.
    /// </summary>
    private readonly System.Net.HttpListener listener = new();
    public readonly string ConnectionString;

    public CutOffStorage()
    {
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var endpoint = $"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/devstoreaccount1/";
        port.Stop();
        listener.Prefixes.Add(endpoint);
        listener.Start();
        // The connection string sends blob requests to this listener through BlobEndpoint.
        ConnectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=" +
            "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=" + endpoint;
        // Serves requests in the background until Dispose closes the listener, which ends the
        // loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Every response announces 4096 bytes. A HEAD request closes cleanly, so the
                // blob's properties can be read, while any other request gets 100 zero bytes and
                // then an abort, leaving the body short.
                context.Response.ContentLength64 = 4096;
                if (context.Request.HttpMethod == "HEAD") { context.Response.Close(); continue; }
                context.Response.OutputStream.Write(new byte[100]);
                context.Response.Abort();
            }
        });
    }

    public void Dispose() => listener.Close();
}
