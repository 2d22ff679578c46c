/*
 * Checks how the sync maps users and clients in both directions between the local LiteDB documents
 * and the cloud tables users, client_users and clients. Push tests insert a local document and
 * queue a pending entry, run `Sync` and read the cloud rows back. They then edit the document and
 * queue an entry listing `Cloud.Change` fields to check the update path. Pull tests write cloud
 * rows with a pending cloud log row, run `Sync`, and inspect the local collections and the log
 * row's status. The `Entry` helper inserts `SyncActivityLog` documents directly, so a test can
 * choose the machine and status that `AddPending` would set.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using Xunit;
using Local = SylaTor.HubSynchronization.WorkerService.LiteDbModel;
using User = SylaTor.HubSynchronization.LiteDbModel.User;

namespace HubSynchronization.Tests;

public class UsersAndClientsTests
{
    /// <summary>
    /// A fixed author id, so the pushed `CreatedBy` tuple can be compared to a known value.
    /// </summary>
    private static readonly Guid Author = Guid.Parse("0b7d2f4e-5c1a-4e8b-9d3f-2a6c8e1b4d70");

    public UsersAndClientsTests() => Cloud.Reset();

    [Fact]
    public async Task A_pending_User_entry_inserts_then_updates_the_users_and_client_users_rows()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        var userID = Guid.NewGuid();
        // One local `User` document feeds two cloud rows: the profile fields go to users, while
        // Pin, Speciality and YearBatch go to client_users, as the assertions below check.
        hub.Local(db => db.GetCollection<User>("User").Insert(new User
        {
            UserId = userID.ToString(),
            ClientId = Hub.ClientID.ToString(),
            UserName = "nurse.joy",
            Email = "joy@stmary.org",
            FullName = new Local.FullName { FirstName = "Joy", LastName = "Hale" },
            Roles = new List<string> { "Trainee", "Nurse" },
            Address = new Local.Address { Street1 = "1 Main St", City = "Leeds", Country = "UK" },
            Contacts = new List<Local.ContactNumber> { new() { Type = "Mobile", Number = "0700", Country = "44" } },
            CreatedBy = new Local.CreatedBy { UserId = Author.ToString(), System = "Hub" },
            Pin = "4321",
            Speciality = "Cardiology",
            YearBatch = "2025"
        }));
        // The first entry lists no changes and leads to an insert, since no users row exists yet.
        var entry = hub.AddPending("User", userID.ToString());

        await hub.Sync();

        var row = Assert.Single(Cloud.Rows<Users>("SELECT * FROM users"));
        Assert.Equal((userID, "nurse.joy", "joy@stmary.org"), (row.UserID, row.UserName, row.Email));
        Assert.Equal(("Joy", "Hale"), (row.FullName.FirstName, row.FullName.LastName));
        Assert.Equal(new[] { "Trainee", "Nurse" }, row.Roles);
        Assert.Equal(("1 Main St", "Leeds", "UK"), (row.Address.Street1, row.Address.City, row.Address.Country));
        Assert.Equal("0700", Assert.Single(row.Contacts).Number);
        // The local `CreatedBy` holds the author id as a string; in the cloud it becomes a (Guid,
        // system) tuple.
        Assert.Equal(Tuple.Create(Author, "Hub"), row.CreatedBy);
        // Exactly one client_users row is expected, keyed by the hub's client id and the user id.
        var clientUser = Assert.Single(Cloud.Rows<ClientUsers>("SELECT * FROM client_users"));
        Assert.Equal((Hub.ClientID, userID, "4321", "Cardiology", "2025"),
            (clientUser.ClientID, clientUser.UserID, clientUser.UserPin, clientUser.Speciality, clientUser.YearBatch));
        var synced = hub.LocalEntry(entry.SyncActivityLogID);
        Assert.Equal("S", synced.Status);
        Assert.NotNull(synced.SyncedOn);

        hub.Local(db =>
        {
            var users = db.GetCollection<User>("User");
            var user = users.FindById(userID.ToString());
            user.FullName.FirstName = "Joanna";
            user.Pin = "9999";
            users.Update(user);
        });
        // Only FirstName is named, with its new and old values. The assertion below still expects
        // the changed pin in client_users, while Email keeps its value.
        var later = hub.AddPending("User", userID.ToString(), Cloud.Change("FullName.FirstName", "Joanna", "Joy"));

        await hub.Sync();

        row = Assert.Single(Cloud.Rows<Users>("SELECT * FROM users"));
        Assert.Equal(("Joanna", "joy@stmary.org"), (row.FullName.FirstName, row.Email));
        Assert.Equal("9999", Assert.Single(Cloud.Rows<ClientUsers>("SELECT * FROM client_users")).UserPin);
        Assert.Equal("S", hub.LocalEntry(later.SyncActivityLogID).Status);
    }

    [Fact]
    public async Task A_pending_Client_entry_of_this_machine_inserts_then_updates_the_clients_row()
    {
        using var hub = new Hub();
        // The local client lists two machines, and the cloud row is expected to keep them in this
        // order.
        hub.AddClient(hub.MachineID, "MACHINE-B");
        hub.Local(db =>
        {
            var clients = db.GetCollection<Client>("Client");
            var client = clients.FindById(Hub.ClientID.ToString());
            client.Address = new Local.Address { Street1 = "Hospital Rd", City = "York" };
            client.Contacts = new List<Local.ContactPerson>
            {
                new() { Name = "Dr. Ade", Email = "ade@stmary.org", Numbers = new() { new() { Type = "Work", Number = "0113" } } }
            };
            clients.Update(client);
        });
        // Neither seeded entry may push: one belongs to another machine and stays "P", the other
        // is already "S".
        var foreign = Entry(hub, "MACHINE-B", "P");
        var done = Entry(hub, hub.MachineID, "S");

        await hub.Sync();

        Assert.Empty(Cloud.Rows<Clients>("SELECT * FROM clients"));
        Assert.Equal(("P", null), (hub.LocalEntry(foreign).Status, hub.LocalEntry(foreign).SyncedOn));
        // The "S" entry is skipped, so its `SyncedOn` stays null, and the clients table stays
        // empty after this run.
        Assert.Null(hub.LocalEntry(done).SyncedOn);

        // An entry from this hub's own machine is pushed, and it inserts the clients row with
        // address, contacts and machines.
        var entry = hub.AddPending("Client", Hub.ClientID.ToString());
        await hub.Sync();

        var row = Assert.Single(Cloud.Rows<Clients>("SELECT * FROM clients"));
        Assert.Equal((Hub.ClientID.ToString(), "St. Mary Hospital"), (row.ClientID, row.Name));
        Assert.Equal(("Hospital Rd", "York"), (row.Address.Street1, row.Address.City));
        var contact = Assert.Single(row.Contacts);
        Assert.Equal(("Dr. Ade", "ade@stmary.org", "0113"), (contact.Name, contact.Email, Assert.Single(contact.Numbers).Number));
        Assert.Equal(new[] { hub.MachineID, "MACHINE-B" }, row.Machines.Select(m => m.MachineID));
        Assert.Equal("S", hub.LocalEntry(entry.SyncActivityLogID).Status);
        Assert.NotNull(hub.LocalEntry(entry.SyncActivityLogID).SyncedOn);

        hub.Local(db =>
        {
            var clients = db.GetCollection<Client>("Client");
            var client = clients.FindById(Hub.ClientID.ToString());
            client.Name = "St. Mary Teaching Hospital";
            // Dropping the second machine removes "MACHINE-B". The test expects the cloud list to
            // follow this even though the change names only Name.
            client.Machines.RemoveAt(1);
            clients.Update(client);
        });
        hub.AddPending("Client", Hub.ClientID.ToString(), Cloud.Change("Name", "St. Mary Teaching Hospital"));
        await hub.Sync();

        row = Assert.Single(Cloud.Rows<Clients>("SELECT * FROM clients"));
        Assert.Equal("St. Mary Teaching Hospital", row.Name);
        Assert.Equal(hub.MachineID, Assert.Single(row.Machines).MachineID);
    }

    [Fact]
    public async Task Cloud_users_rows_create_the_local_user_then_bring_only_the_changed_fields()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        var userID = Guid.NewGuid();
        var cloudUser = new Users
        {
            UserID = userID,
            UserName = "dr.lee",
            Email = "lee@stmary.org",
            FullName = new FullName { FirstName = "Sam", LastName = "Lee" },
            Roles = new List<string> { "Trainee" },
            CreatedBy = Tuple.Create(Author, "Portal"),
            CreatedOn = DateTime.Now
        };
        Cloud.Write(cloudUser);
        Cloud.Write(new ClientUsers { ClientID = Hub.ClientID, UserID = userID, UserPin = "2468", Speciality = "Surgery", YearBatch = "2024" });
        // A pending cloud row with no changes leads to creating the user locally from the users
        // row and its client_users row.
        var created = hub.AddCloudPending("users", userID.ToString());

        await hub.Sync();

        var user = Assert.Single(hub.Local(db => db.GetCollection<User>("User").FindAll().ToList()));
        Assert.Equal((userID.ToString(), Hub.ClientID.ToString(), "2468"), (user.UserId, user.ClientId, user.Pin));
        Assert.Equal(("dr.lee", "Sam", "Lee"), (user.UserName, user.FullName.FirstName, user.FullName.LastName));
        // Pushed back later, the user's client_users row must keep these.
        Assert.Equal(("Surgery", "2024"), (user.Speciality, user.YearBatch));
        Assert.Equal("S", Cloud.Status(created));

        // The cloud row also holds a change that the log row does not name; it stays out.
        cloudUser.FullName.FirstName = "Samuel";
        cloudUser.IsLocked = true;
        cloudUser.Roles = new List<string> { "Trainer", "Admin" };
        cloudUser.Email = "other@stmary.org";
        Cloud.Write(cloudUser);
        // A list field travels as a JSON array string, and booleans as "True"/"False".
        var changed = hub.AddCloudPending("users", userID.ToString(), Cloud.Change("FullName.FirstName", "Samuel", "Sam"),
            Cloud.Change("IsLocked", "True", "False"), Cloud.Change("Roles", "[\"Trainer\",\"Admin\"]"));

        await hub.Sync();

        user = Assert.Single(hub.Local(db => db.GetCollection<User>("User").FindAll().ToList()));
        Assert.Equal(("Samuel", "Lee", true), (user.FullName.FirstName, user.FullName.LastName, user.IsLocked));
        Assert.Equal(new[] { "Trainer", "Admin" }, user.Roles);
        Assert.Equal(("lee@stmary.org", "2468"), (user.Email, user.Pin));
        Assert.Equal("S", Cloud.Status(changed));

        // Only the pin changes; the pending row is keyed by the user id, and the other local
        // fields must stay as they are.
        Cloud.Write(new ClientUsers { ClientID = Hub.ClientID, UserID = userID, UserPin = "1357", Speciality = "Surgery", YearBatch = "2024" });
        var pin = hub.AddCloudPending("client_users", userID.ToString());

        await hub.Sync();

        user = Assert.Single(hub.Local(db => db.GetCollection<User>("User").FindAll().ToList()));
        Assert.Equal(("1357", "Samuel", "lee@stmary.org"), (user.Pin, user.FullName.FirstName, user.Email));
        Assert.Equal("S", Cloud.Status(pin));
    }

    [Fact]
    public async Task A_client_users_row_for_a_user_not_held_locally_creates_the_user()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        var userID = Guid.NewGuid();
        // No users row exists here, so the local user is built only from the client_users row's
        // ids, pin, speciality and year batch.
        Cloud.Write(new ClientUsers { ClientID = Hub.ClientID, UserID = userID, UserPin = "2468", Speciality = "Surgery", YearBatch = "2024" });
        var row = hub.AddCloudPending("client_users", userID.ToString());

        await hub.Sync();

        var user = Assert.Single(hub.Local(db => db.GetCollection<User>("User").FindAll().ToList()));
        Assert.Equal((userID.ToString(), Hub.ClientID.ToString(), "2468", "Surgery", "2024"), (user.UserId, user.ClientId, user.Pin, user.Speciality, user.YearBatch));
        Assert.Equal("S", Cloud.Status(row));
    }

    [Fact]
    public async Task Cloud_clients_rows_create_then_update_the_local_client_with_its_machines()
    {
        using var hub = new Hub();
        // No local client yet: a run takes its client id from a pending local change then.
        var userID = Guid.NewGuid().ToString();
        // This local user's pending entry is what supplies the client id to the run when no local
        // client exists.
        hub.Local(db => db.GetCollection<User>("User").Insert(new User { UserId = userID, ClientId = Hub.ClientID.ToString(), UserName = "tech" }));
        hub.AddPending("User", userID);
        var cloudClient = new Clients
        {
            ClientID = Hub.ClientID.ToString(),
            Name = "St. Mary Hospital",
            Address = new Address { City = "York" },
            Machines = new List<Machine> { new() { MachineID = hub.MachineID, Name = "Lab 1", IsActive = true } }
        };
        Cloud.Write(cloudClient);
        var created = hub.AddCloudPending("clients", Hub.ClientID.ToString());

        await hub.Sync();

        var client = Assert.Single(hub.Local(db => db.GetCollection<Client>("Client").FindAll().ToList()));
        Assert.Equal(("St. Mary Hospital", "York"), (client.Name, client.Address.City));
        // Machines are copied with their names and active flags.
        Assert.Equal(("Lab 1", true), (Assert.Single(client.Machines).Name, client.Machines[0].IsActive));
        Assert.Equal("S", Cloud.Status(created));

        cloudClient.Name = "St. Mary Teaching Hospital";
        cloudClient.Machines.Add(new Machine { MachineID = "MACHINE-B", Name = "Lab 2", IsActive = true });
        Cloud.Write(cloudClient);
        // Only Name is named, yet the assertions below expect the local machine list to gain
        // "MACHINE-B" as well.
        var updated = hub.AddCloudPending("clients", Hub.ClientID.ToString(), Cloud.Change("Name", cloudClient.Name));

        await hub.Sync();

        client = Assert.Single(hub.Local(db => db.GetCollection<Client>("Client").FindAll().ToList()));
        Assert.Equal("St. Mary Teaching Hospital", client.Name);
        Assert.Equal(new[] { hub.MachineID, "MACHINE-B" }, client.Machines.Select(m => m.MachineID));
        Assert.Equal("S", Cloud.Status(updated));
    }

    // A local "Client" entry of the given machine and status.
    private static Guid Entry(Hub hub, string machineID, string status)
    {
        // Bypasses `AddPending` so the test sets the machine and status itself. The change list is
        // empty, and the id is returned for `LocalEntry` lookups.
        var entry = new SyncActivityLog
        {
            SyncActivityLogID = Guid.NewGuid(),
            ClientID = Hub.ClientID,
            MachineID = machineID,
            EntityID = Hub.ClientID.ToString(),
            TableName = "Client",
            Status = status,
            ModifiedChanges = new List<ModifiedChanges>(),
            CreatedOn = DateTime.Now
        };
        hub.Local(db => db.GetCollection<SyncActivityLog>("SyncActivityLog").Insert(entry));
        return entry.SyncActivityLogID;
    }

}
