/*
 * Checks that a change pushed by one hub machine is copied to the client's other machines and then
 * applied by them. Machine A's sync turns its pending local entry into a synced log_sync row for
 * itself and a pending row for each other machine of the client. Machine B's later sync applies
 * its copy to its own local record. The second test shows that when no copy can be made, the local
 * entry is still marked synced and the failure appears only in the log text.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using Xunit;
using User = SylaTor.HubSynchronization.LiteDbModel.User;
using FullName = SylaTor.HubSynchronization.WorkerService.LiteDbModel.FullName;

namespace HubSynchronization.Tests;

public class FanOutTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the cloud tables are emptied before every test
    /// in this class.
    /// </summary>
    public FanOutTests() => Cloud.Reset();

    [Fact]
    public async Task A_change_pushed_by_one_machine_reaches_the_clients_other_machines()
    {
        using var machineA = new Hub("MACHINE-A");
        using var machineB = new Hub("MACHINE-B");
        var userID = Guid.NewGuid().ToString();
        var yesterday = DateTime.Now.AddDays(-1);
        foreach (var hub in new[] { machineA, machineB })
        {
            // The client lists three machines, but only A and B have a hub, so C's copy is never
            // picked up.
            hub.AddClient("MACHINE-A", "MACHINE-B", "MACHINE-C");
            hub.Local(db => db.GetCollection<User>("User").Insert(new User
            {
                UserId = userID,
                ClientId = Hub.ClientID.ToString(),
                UserName = "nurse.joy",
                FullName = new FullName { FirstName = "Joy", LastName = "Hale" },
                Roles = new List<string> { "Trainee" }
            }));
            Cloud.Write(new ClientMachines { ClientID = Hub.ClientID.ToString(), MachineID = hub.MachineID, IsActive = true, LastSyncedOn = yesterday });
        }
        // The local record is edited on A first. Only the pending entry added next, naming one
        // property with old value "Joy" and new value "Joanna", is what the sync pushes.
        machineA.Local(db =>
        {
            var users = db.GetCollection<User>("User");
            var user = users.FindById(userID);
            user.FullName.FirstName = "Joanna";
            users.Update(user);
        });
        var change = machineA.AddPending("User", userID, Cloud.Change("FullName.FirstName", "Joanna", "Joy"));

        await machineA.Sync();

        var logs = Cloud.Rows<LogSync>("SELECT * FROM log_sync");
        // Three rows in all: A's own entry, kept under the local entry's id and marked synced,
        // plus one new pending row each for B and C.
        Assert.Equal(3, logs.Count);
        var own = Assert.Single(logs, l => l.MachineID == "MACHINE-A");
        Assert.Equal(change.SyncActivityLogID, own.LogID);
        Assert.Equal("S", own.Status);
        Assert.NotNull(own.SyncedOn);
        foreach (var other in new[] { "MACHINE-B", "MACHINE-C" })
        {
            var row = Assert.Single(logs, l => l.MachineID == other);
            // The cloud copies use the table name "users", although the local entry names "User".
            Assert.Equal(("users", "P", userID), (row.TableName, row.Status, row.EntityID));
            Assert.NotEqual(change.SyncActivityLogID, row.LogID);
            Assert.Null(row.SyncedOn);
            // Each copy carries exactly the one property change, not the whole record.
            Assert.Equal("FullName.FirstName", Assert.Single(row.ModifiedChanges).PropertyName);
        }

        // B applies only the FirstName change, so the LastName "Hale" written at setup survives.
        // C's row stays pending because no hub runs for C.
        await machineB.Sync();

        var userOnB = machineB.LocalOne<User>("User", u => u.UserId == userID);
        Assert.Equal("Joanna", userOnB.FullName.FirstName);
        Assert.Equal("Hale", userOnB.FullName.LastName);
        logs = Cloud.Rows<LogSync>("SELECT * FROM log_sync");
        Assert.Equal("S", Assert.Single(logs, l => l.MachineID == "MACHINE-B").Status);
        Assert.Equal("P", Assert.Single(logs, l => l.MachineID == "MACHINE-C").Status);
        // Both client_machines rows (A's and B's) must now be more than an hour past the day-old
        // value set at setup.
        Assert.All(Cloud.Rows<ClientMachines>("SELECT * FROM client_machines"), m => Assert.True(m.LastSyncedOn > yesterday.AddHours(1)));
    }

    [Fact]
    public async Task A_fan_out_that_fails_is_logged()
    {
        // No local client: the run takes the client id from the change, but finds no machines to copy it to.
        using var hub = new Hub();
        var userID = Guid.NewGuid().ToString();
        hub.Local(db => db.GetCollection<User>("User").Insert(new User { UserId = userID, ClientId = Hub.ClientID.ToString(), UserName = "tech" }));
        var change = hub.AddPending("User", userID);

        await hub.Sync();

        // The local entry is still marked "S" even though the fan-out failed, so the failure shows
        // only as an exception name in the log file.
        Assert.Equal("S", hub.LocalEntry(change.SyncActivityLogID).Status);
        Assert.Contains("NullReferenceException", hub.Log);
    }
}
