/*
 * Runs whole synchronization passes of the `Hub` test harness against the shared `Cloud` store,
 * then checks the run log, local entry statuses and cloud tables. Each test builds a disposable
 * `Hub` and seeds local data with `AddClient`, `AddPending` or `Local`, and cloud data with
 * `Cloud.Write` or `AddCloudPending`. It then awaits `Sync` once and asserts on the outcome.
 * `Cloud` is static state shared by every test, so each test relies on the constructor's reset.
 * Status "P" marks an entry left pending and "S" one the run moved.
 */
using LiteDB;
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.WorkerService.Services;
using SylaTor.HubSynchronization.WorkerService.Utility;
using Xunit;

namespace HubSynchronization.Tests;

public class SyncRunTests
{
    /// <summary>
    /// xUnit creates a new instance for each test method, so this reset runs before every test and
    /// clears what earlier tests wrote to the static cloud.
    /// </summary>
    public SyncRunTests() => Cloud.Reset();

    [Fact]
    public async Task Offline_run_logs_it_and_moves_nothing()
    {
        using var hub = new Hub();
        // Registers the local client with this hub's own machine only; the pending entry below
        // refers to that client.
        hub.AddClient(hub.MachineID);
        var entry = hub.AddPending("Client", Hub.ClientID.ToString());

        // Points the run at an address the test expects to be unreachable, in place of the default
        // endpoint.
        await hub.Sync("http://127.0.0.1:9/");

        Assert.Contains("No Internet Connection", hub.Log);
        Assert.DoesNotContain("Synchronization Started", hub.Log);
        // The entry keeps "P" and both cloud tables stay empty, so nothing was pushed and no
        // log_sync copy was written.
        Assert.Equal("P", hub.LocalEntry(entry.SyncActivityLogID).Status);
        Assert.Empty(Cloud.Rows<Clients>("SELECT * FROM clients"));
        Assert.Empty(Cloud.Rows<LogSync>("SELECT * FROM log_sync"));
    }

    [Fact]
    public async Task Run_completes_and_moves_the_machines_last_sync_forward()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        // The seeded last sync is two days old, so the check below can only pass if the run
        // rewrote it.
        var lastSync = DateTime.Now.AddDays(-2);
        Cloud.Write(new ClientMachines { ClientID = Hub.ClientID.ToString(), MachineID = hub.MachineID, IsActive = true, LastSyncedOn = lastSync });

        await hub.Sync();

        Assert.Contains("Synchronization Started", hub.Log);
        Assert.Contains("Synchronization Completed", hub.Log);
        var row = Assert.Single(Cloud.Rows<ClientMachines>("SELECT * FROM client_machines"));
        // The one-minute window leaves room for the run's own duration while still excluding the
        // seeded value.
        Assert.True(row.LastSyncedOn > DateTime.Now.AddMinutes(-1));
        Assert.True(row.IsActive);
    }

    [Fact]
    public async Task Run_without_a_client_machines_row_completes_from_the_default_date()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        // A pending row from long ago is still pulled, since the run reads from DateTime.MinValue.
        var row = hub.AddCloudPending("clients", Hub.ClientID.ToString());
        // The cloud clients row gets an empty machine list so the pull has a complete row to read.
        Cloud.Write(new Clients { ClientID = Hub.ClientID.ToString(), Name = "Renamed", Machines = new List<SylaTor.HubSynchronization.ScyllaDbModel.Machine>() });

        await hub.Sync();

        // The missing client_machines row is only logged. The run still completes, pulls the old
        // row to "S" and creates no client_machines row.
        Assert.Contains("ClientMachines not found", hub.Log);
        Assert.Contains("Synchronization Completed", hub.Log);
        Assert.Equal("S", Cloud.Status(row));
        Assert.Empty(Cloud.Rows<ClientMachines>("SELECT * FROM client_machines"));
    }

    [Fact]
    public async Task Writes_the_cloud_refuses_leave_their_entries_pending_and_are_logged()
    {
        using var hub = new Hub();
        // Two machines are registered, so the pulled log row from "MACHINE-B" belongs to a known
        // machine of this client.
        hub.AddClient(hub.MachineID, "MACHINE-B");
        Cloud.Write(new ClientMachines { ClientID = Hub.ClientID.ToString(), MachineID = hub.MachineID, IsActive = true, LastSyncedOn = DateTime.Now.AddDays(-1) });
        Guid userID = Guid.NewGuid(), newUserID = Guid.NewGuid(), vrID = Guid.NewGuid(), pushedLogID = Guid.NewGuid(), pulledLogID = Guid.NewGuid();
        Cloud.Write(new Users { UserID = userID, UserName = "tech" });
        Cloud.Write(new UserLog { LogID = pulledLogID, ClientID = Hub.ClientID, UserID = userID, MachineID = "MACHINE-B", Action = "Login", CreatedOn = DateTime.Now });
        hub.Local(db =>
        {
            db.GetCollection<User>("User").Insert(new User { UserId = userID.ToString(), ClientId = Hub.ClientID.ToString(), UserName = "tech" });
            db.GetCollection<User>("User").Insert(new User { UserId = newUserID.ToString(), ClientId = Hub.ClientID.ToString(), UserName = "nurse" });
            db.GetCollection<VRAnalytics>("VRAnalytics").Insert(new VRAnalytics { VRAnalyticsLogID = vrID, ClientID = Hub.ClientID, UserPin = 4321 });
            db.GetCollection<UserActivityLog>("UserActivityLog").Insert(new UserActivityLog
            {
                UserActivityLogID = pushedLogID, ClientID = Hub.ClientID.ToString(), UserID = userID.ToString(), MachineID = hub.MachineID, Action = "Logout"
            });
        });
        // One users row exists (update); the other, the clients and log_unity rows don't (insert).
        var refused = new[]
        {
            hub.AddPending("User", userID.ToString()), hub.AddPending("User", newUserID.ToString()),
            hub.AddPending("Client", Hub.ClientID.ToString()), hub.AddPending("VRAnalytics", vrID.ToString())
        };
        // Its cloud table is not in the revoked list below, so this push is expected to succeed
        // and reach "S".
        var stored = hub.AddPending("UserActivityLog", pushedLogID.ToString());
        var pulled = hub.AddCloudPending("log_users", pulledLogID.ToString());
        const string tables = "users, clients, log_unity, log_sync, client_machines";
        // Revoking insert and update for the hubsync role makes every write to these tables fail
        // during the run.
        Cloud.Execute($"REVOKE INSERT, UPDATE ON {tables} FROM hubsync");
        try
        {
            await hub.Sync();
        }
        finally
        {
            // The grant sits in finally so the role gets write access back even if `Sync` throws,
            // which keeps the shared cloud writable for the other tests.
            Cloud.Execute($"GRANT INSERT, UPDATE ON {tables} TO hubsync");
        }

        Assert.All(refused, e => Assert.Equal("P", hub.LocalEntry(e.SyncActivityLogID).Status));
        Assert.Equal("S", hub.LocalEntry(stored.SyncActivityLogID).Status);
        // Its log_sync copies, the pulled row's status and the machine's last sync are refused too.
        Assert.Contains(stored.SyncActivityLogID.ToString(), hub.Log);
        Assert.Contains(pulled.LogID.ToString(), hub.Log);
        Assert.Equal("P", Cloud.Status(pulled));
        // Because client_machines is refused as well, the run never logs completion.
        Assert.DoesNotContain("Synchronization Completed", hub.Log);
    }

    [Fact]
    public async Task Empty_config_database_logs_the_error_and_moves_nothing()
    {
        // The hub is built without its config database. The run then logs an
        // `ArgumentOutOfRangeException` as an error and moves nothing.
        using var hub = new Hub(config: false);
        hub.AddClient(hub.MachineID);
        var entry = hub.AddPending("Client", Hub.ClientID.ToString());

        await hub.Sync();

        Assert.Contains("[Error]", hub.Log);
        Assert.Contains("ArgumentOutOfRangeException", hub.Log);
        Assert.DoesNotContain("Synchronization Completed", hub.Log);
        Assert.Equal("P", hub.LocalEntry(entry.SyncActivityLogID).Status);
        Assert.Empty(Cloud.Rows<Clients>("SELECT * FROM clients"));
    }

    [Fact]
    public void LiteDbService_opens_the_protected_hub_database_and_DatabaseService_an_open_one()
    {
        using var hub = new Hub();
        // `LiteDbService` opens the hub database from the hub's settings; each `Execute` call runs
        // its delegate against that database.
        var service = new LiteDbService(hub.Settings);
        service.Execute(db => db.GetCollection<Speciality>("Speciality").Insert(new Speciality { SpecialityID = "S1", Title = "Cardiology" }));
        Assert.Equal("Cardiology", service.Execute(db => db.GetCollection<Speciality>("Speciality").FindById("S1").Title));
        // Opening the same path with no connection options fails, which shows the file needs the
        // settings the service applies.
        Assert.Throws<LiteException>(() => new LiteDatabase(hub.Settings.LiteDb.DatabasePath).GetCollectionNames().ToList());

        var plainPath = Path.Combine(hub.Dir, "plain.db");
        // Disposing the service before reopening the file frees it, so the second `LiteDatabase`
        // can open the same path and read the stored row.
        using (var database = new DatabaseService(plainPath))
        {
            database.GetCollection<Speciality>("Speciality").Insert(new Speciality { SpecialityID = "S2", Title = "Surgery" });
        }
        using var reopened = new LiteDatabase(plainPath);
        Assert.Equal("Surgery", reopened.GetCollection<Speciality>("Speciality").FindById("S2").Title);
    }
}
