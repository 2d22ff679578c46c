/*
 * Tests log synchronization in both directions between a hub's local collections and the cloud
 * tables, and also tests the VR analytics transformer on its own. Each sync test follows the same
 * steps. It resets the shared Cloud state, creates a Hub and registers a client under the hub's
 * machine ID. It then seeds the three log kinds locally (LocalLogs) or in the cloud (CloudLogs),
 * queues pending entries on the side being read, and runs Sync. Finally it checks the rows on the
 * other side, the status of each queued entry and the hub's log text. Ids links each seeded log to
 * its pending entry through the same Guid.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.WorkerService.Transform;
using Xunit;
using Local = SylaTor.HubSynchronization.WorkerService.LiteDbModel;

namespace HubSynchronization.Tests;

public class ActivityLogTests
{
    /// <summary>
    /// Today at 09:00. Every seeded time is an offset from it, so expected times read as Start plus
    /// minutes: practical logs end at +20 minutes and VR logs at +10.
    /// </summary>
    private static readonly DateTime Start = DateTime.Today.AddHours(9);
    /// <summary>
    /// These Guids are created once for the class and shared by every test, while log IDs come
    /// fresh from Ids in each test.
    /// </summary>
    private static readonly Guid UserID = Guid.NewGuid(), PracticalID = Guid.NewGuid(), ModuleID = Guid.NewGuid();

    /// <summary>
    /// Cloud is static and shared, and xUnit makes a new instance of the class for each test, so
    /// every test starts from an empty cloud.
    /// </summary>
    public ActivityLogTests() => Cloud.Reset();

    [Fact]
    public async Task Each_pushed_local_log_lands_in_its_cloud_table_and_its_entry_is_marked_synced()
    {
        using var hub = new Hub();
        // Every test that syncs first registers a client under the hub's own machine ID.
        hub.AddClient(hub.MachineID);
        var ids = Ids();
        LocalLogs(hub, ids);
        // Pending queues one entry per log, named after its local collection and keyed by the log
        // ID as a string. The entries are kept so their status can be read after the sync.
        var entries = Pending(hub, ids);

        await hub.Sync();

        // Guid fields stored locally as strings are expected back as Guids. PackageID is expected
        // to be null because the local log sets none. "MACHINE-A" is what the test expects
        // hub.MachineID to be.
        var p = Assert.Single(Cloud.Rows<PracticalLog>("SELECT * FROM log_practicals"));
        Assert.Equal((ids.P, Hub.ClientID, "MACHINE-A", UserID, "Trainee 7", PracticalID, (Guid?)null, (Guid?)ModuleID, Start, Start.AddMinutes(20)),
            (p.LogID, p.ClientID, p.MachineID, p.LoggedInUser, p.PracticalUser, p.PracticalID, p.PackageID, p.ModuleID, p.StartTime, p.EndTime));
        var u = Assert.Single(Cloud.Rows<UserLog>("SELECT * FROM log_users"));
        Assert.Equal((ids.U, Hub.ClientID, UserID, (Guid?)ModuleID, "MACHINE-A", "Login", Start),
            (u.LogID, u.ClientID, u.UserID, u.ModuleID, u.MachineID, u.Action, u.CreatedOn));
        var v = Assert.Single(Cloud.Rows<UnityLog>("SELECT * FROM log_unity"));
        // The local int UserPin 4321 is expected as the string "4321", and the module and
        // practical IDs stay strings. SessionDuration is cast to float so it can be compared with
        // 600f.
        Assert.Equal((ids.V, Hub.ClientID, "4321", ModuleID.ToString(), PracticalID.ToString(), "Quest 3", "Headset 2", 600f, true, Start, Start.AddMinutes(10)),
            (v.LogID, v.ClientID, v.UserPIN, v.ModuleID, v.PracticalID, v.DeviceModel, v.DeviceName, (float)v.SessionDuration, v.IsModuleCompleted, v.StartTime, v.EndTime));
        // Nested crash, location, assessment and task data are expected to be copied field by
        // field, including the local Ip becoming the cloud IP.
        var crash = Assert.Single(v.CrashReportData);
        Assert.Equal(("Exception", "Null hand", "at Grab()", "09:03", "Theatre"), (crash.LogType, crash.Message, crash.StackTrace, crash.Time, crash.SceneName));
        Assert.Equal(("10.0.0.7", "Leeds", "53.8,-1.5"), (v.LocationData.IP, v.LocationData.City, v.LocationData.Loc));
        Assert.Equal(("Suturing", 85f), (Assert.Single(v.AssessmentData).QuizName, v.AssessmentData[0].ScorePercent));
        Assert.Equal(("Scrub in", "Done"), (Assert.Single(v.TaskData).TaskName, v.TaskData[0].TaskStatus));
        Assert.Equal((2.5f, "Quest Pro", 0.75f, 0.25f), (v.FPSDrop, v.VRDeviceModel, v.TaskCompletionRate, v.TaskSkipRate));
        // The test expects every pushed entry to end with status "S".
        Assert.All(entries, e => Assert.Equal("S", hub.LocalEntry(e.SyncActivityLogID).Status));
        Assert.DoesNotContain("[Error]", hub.Log);
    }

    [Fact]
    public async Task A_further_entry_for_logs_the_cloud_holds_updates_their_rows()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        var ids = Ids();
        // The cloud already holds all three logs, with "Old" in PracticalUser, Action, DeviceModel
        // and DeviceName. The asserts expect the local values to replace them.
        CloudLogs(ids, "Old");
        LocalLogs(hub, ids);
        var entries = Pending(hub, ids);

        await hub.Sync();

        // Assert.Single also checks that the push updated the existing row instead of adding a
        // second one.
        Assert.Equal("Trainee 7", Assert.Single(Cloud.Rows<PracticalLog>("SELECT * FROM log_practicals")).PracticalUser);
        Assert.Equal("Login", Assert.Single(Cloud.Rows<UserLog>("SELECT * FROM log_users")).Action);
        var v = Assert.Single(Cloud.Rows<UnityLog>("SELECT * FROM log_unity"));
        Assert.Equal(("Quest 3", "Headset 2"), (v.DeviceModel, v.DeviceName));
        Assert.All(entries, e => Assert.Equal("S", hub.LocalEntry(e.SyncActivityLogID).Status));
        Assert.DoesNotContain("[Error]", hub.Log);
    }

    [Fact]
    public async Task A_VR_log_of_pin_12345_is_not_written()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        var ids = Ids();
        // With pin 12345 and only the VR entry queued, the test expects no log_unity row, and it
        // expects the run to still reach "Synchronization Completed".
        LocalLogs(hub, ids, pin: 12345);
        hub.AddPending("VRAnalytics", ids.V.ToString());

        await hub.Sync();

        Assert.Empty(Cloud.Rows<UnityLog>("SELECT * FROM log_unity"));
        Assert.Contains("Synchronization Completed", hub.Log);
    }

    [Fact]
    public async Task Each_pulled_cloud_log_lands_locally_and_its_row_is_marked_synced()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        var ids = Ids();
        // Without text, CloudLogs writes the default values under "MACHINE-B". CloudPending then
        // queues one pending row per cloud table.
        CloudLogs(ids);
        var rows = CloudPending(hub, ids);

        await hub.Sync();

        // In the pulled copies, each log's own ID stays a Guid and the other IDs become strings.
        // The VR ClientID stays a Guid, and UserPIN "4321" is parsed back to the int 4321.
        var p = hub.LocalOne<PracticalActivityLog>("PracticalActivityLog", _ => true);
        Assert.Equal((ids.P, Hub.ClientID.ToString(), "MACHINE-B", UserID.ToString(), "Trainee 7", PracticalID.ToString(), ModuleID.ToString(), Start, Start.AddMinutes(20)),
            (p.LogId, p.ClientID, p.MachineID, p.LoggedInUser, p.PracticalUser, p.PracticalID, p.ModuleID, p.StartTime, p.EndTime));
        var u = hub.LocalOne<UserActivityLog>("UserActivityLog", _ => true);
        Assert.Equal((ids.U, Hub.ClientID.ToString(), UserID.ToString(), ModuleID.ToString(), "MACHINE-B", "Login", Start),
            (u.UserActivityLogID, u.ClientID, u.UserID, u.ModuleID, u.MachineID, u.Action, u.CreatedOn));
        var v = hub.LocalOne<VRAnalytics>("VRAnalytics", _ => true);
        Assert.Equal((ids.V, Hub.ClientID, 4321, "Quest 3", "Quest Pro", 2.5f, 0.75f, Start, Start.AddMinutes(10)),
            (v.VRAnalyticsLogID, v.ClientID, v.UserPin, v.DeviceModel, v.VrDeviceModel, v.FpsDrop, v.TaskCompletionRate, v.StartTime, v.EndTime));
        Assert.Equal(("Null hand", "Leeds", "Suturing", "Done"),
            (Assert.Single(v.CrashReportData).Message, v.LocationData.City, Assert.Single(v.AssessmentData).QuizName, Assert.Single(v.TaskData).TaskStatus));
        // Each pending cloud row is expected to end with status "S".
        Assert.All(rows, r => Assert.Equal("S", Cloud.Status(r)));
    }

    [Fact]
    public async Task Pulling_a_log_held_locally_leaves_the_local_copy_unchanged()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        var ids = Ids();
        // The local logs exist before the "Changed" cloud copies are queued for pulling. The
        // asserts expect the local values to survive the pull.
        LocalLogs(hub, ids);
        CloudLogs(ids, "Changed");
        CloudPending(hub, ids);

        await hub.Sync();

        // Reads the whole collection named after the type, so Assert.Single also fails if the pull
        // inserted a duplicate.
        T Only<T>() => Assert.Single(hub.Local(db => db.GetCollection<T>(typeof(T).Name).FindAll().ToList()));
        Assert.Equal("Trainee 7", Only<PracticalActivityLog>().PracticalUser);
        Assert.Equal("Login", Only<UserActivityLog>().Action);
        Assert.Equal("Quest 3", Only<VRAnalytics>().DeviceModel);
        Assert.DoesNotContain("[Error]", hub.Log);
    }

    [Fact]
    public void VRAnalyticsScyllaToLite_maps_a_new_log_whole_and_brings_listed_changes_onto_a_held_one()
    {
        using var hub = new Hub();
        var source = CloudVR(Guid.NewGuid(), "Quest 3");
        // The transformer is built from hub.Shared and called directly, without Sync.
        var transformer = new VRAnalyticsScyllaToLite(hub.Shared);

        // No local log holds this ID yet, so the whole source is expected to be mapped. DeviceName
        // stays "Headset 2", and the listed "Ignored" change is not applied.
        var created = transformer.Transform(source, new List<ModifiedChanges> { Cloud.Change("DeviceName", "Ignored") });

        Assert.Equal((source.LogID, Hub.ClientID, 4321, ModuleID.ToString(), "Quest 3", "Headset 2", "Quest Pro", 2.5f, 600f, true, 0.75f, 0.25f),
            (created.VRAnalyticsLogID, created.ClientID, created.UserPin, created.ModuleId, created.DeviceModel, created.DeviceName, created.VrDeviceModel,
             created.FpsDrop, created.SessionDuration, created.IsModuleCompleted, created.TaskCompletionRate, created.TaskSkipRate));
        Assert.Equal((Start, Start.AddMinutes(10)), (created.StartTime, created.EndTime));
        Assert.Equal(("at Grab()", "10.0.0.7", 85f, "Scrub in"),
            (Assert.Single(created.CrashReportData).StackTrace, created.LocationData.Ip, Assert.Single(created.AssessmentData).ScorePercent, Assert.Single(created.TaskData).TaskName));

        // Storing the result lets the second Transform find a held log with the same ID.
        hub.Local(db => db.GetCollection<VRAnalytics>("VRAnalytics").Insert(created));
        // The source now has DeviceModel "Changed", but only the listed changes are expected to
        // apply. "777" becomes 777, "4.5" becomes 4.5f and "False" becomes false. The round-trip
        // ("o") string becomes Start plus one hour, and the empty EndTime becomes null.
        // DeviceModel, DeviceName and SessionDuration keep their held values.
        var updated = transformer.Transform(CloudVR(source.LogID, "Changed"), new List<ModifiedChanges>
        {
            Cloud.Change("UserPIN", "777"), Cloud.Change("FPSDrop", "4.5"), Cloud.Change("IsModuleCompleted", "False"),
            Cloud.Change("StartTime", Start.AddHours(1).ToString("o")), Cloud.Change("EndTime", "")
        });

        Assert.Equal((777, 4.5f, false, Start.AddHours(1), (DateTime?)null), (updated.UserPin, updated.FpsDrop, updated.IsModuleCompleted, updated.StartTime, updated.EndTime));
        Assert.Equal(("Quest 3", "Headset 2", 600f), (updated.DeviceModel, updated.DeviceName, updated.SessionDuration));
    }

    private static (Guid P, Guid U, Guid V) Ids() => (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

    private static SyncActivityLog[] Pending(Hub hub, (Guid P, Guid U, Guid V) ids) =>
    [
        hub.AddPending("PracticalActivityLog", ids.P.ToString()),
        hub.AddPending("UserActivityLog", ids.U.ToString()),
        hub.AddPending("VRAnalytics", ids.V.ToString())
    ];

    /// <summary>
    /// Cloud pending rows are named by cloud table, not by local collection.
    /// </summary>
    private static LogSync[] CloudPending(Hub hub, (Guid P, Guid U, Guid V) ids) =>
    [
        hub.AddCloudPending("log_practicals", ids.P.ToString()),
        hub.AddCloudPending("log_users", ids.U.ToString()),
        hub.AddCloudPending("log_unity", ids.V.ToString())
    ];

    // The three logs as this hub recorded them.
    private static void LocalLogs(Hub hub, (Guid P, Guid U, Guid V) ids, int pin = 4321) => hub.Local(db =>
    {
        // ClientID is stored as a string for practical and user logs, but as a Guid for VR
        // analytics.
        db.GetCollection<PracticalActivityLog>("PracticalActivityLog").Insert(new PracticalActivityLog
        {
            LogId = ids.P, ClientID = Hub.ClientID.ToString(), MachineID = hub.MachineID, LoggedInUser = UserID.ToString(), PracticalUser = "Trainee 7",
            PracticalID = PracticalID.ToString(), ModuleID = ModuleID.ToString(), StartTime = Start, EndTime = Start.AddMinutes(20), CreatedOn = Start
        });
        db.GetCollection<UserActivityLog>("UserActivityLog").Insert(new UserActivityLog
        {
            UserActivityLogID = ids.U, ClientID = Hub.ClientID.ToString(), UserID = UserID.ToString(),
            ModuleID = ModuleID.ToString(), MachineID = hub.MachineID, Action = "Login", CreatedOn = Start
        });
        // The nested lists use collection initializers, which call Add on lists that VRAnalytics
        // must already create. The Local alias selects the local models' nested types.
        db.GetCollection<VRAnalytics>("VRAnalytics").Insert(new VRAnalytics
        {
            VRAnalyticsLogID = ids.V, ClientID = Hub.ClientID, UserPin = pin, ModuleId = ModuleID.ToString(), PracticalId = PracticalID.ToString(),
            DeviceModel = "Quest 3", DeviceName = "Headset 2", FpsDrop = 2.5f, VrDeviceModel = "Quest Pro", TaskCompletionRate = 0.75f, TaskSkipRate = 0.25f, SessionDuration = 600, EngagementTime = 540, IsModuleCompleted = true,
            StartTime = Start, EndTime = Start.AddMinutes(10), CreatedOn = Start,
            CrashReportData = { new Local.CrashData { LogType = "Exception", Message = "Null hand", StackTrace = "at Grab()", Time = "09:03", SceneName = "Theatre" } },
            LocationData = new Local.LocationData { Ip = "10.0.0.7", City = "Leeds", Loc = "53.8,-1.5" },
            AssessmentData = { new Local.AssessmentData { QuizName = "Suturing", ScorePercent = 85 } },
            TaskData = { new Local.TaskData { TaskName = "Scrub in", TaskStatus = "Done" } }
        });
    });

    // The three logs as another machine of the client pushed them; text marks a changed copy.
    private static void CloudLogs((Guid P, Guid U, Guid V) ids, string text = null)
    {
        // "MACHINE-B" sets cloud copies apart from the hub's own "MACHINE-A". When text is null,
        // the default values are used.
        Cloud.Write(new PracticalLog
        {
            LogID = ids.P, ClientID = Hub.ClientID, MachineID = "MACHINE-B", LoggedInUser = UserID, PracticalUser = text ?? "Trainee 7",
            PracticalID = PracticalID, ModuleID = ModuleID, StartTime = Start, EndTime = Start.AddMinutes(20), CreatedOn = Start
        });
        Cloud.Write(new UserLog { LogID = ids.U, ClientID = Hub.ClientID, UserID = UserID, ModuleID = ModuleID, MachineID = "MACHINE-B", Action = text ?? "Login", CreatedOn = Start });
        // text goes to both DeviceModel and DeviceName, so a changed copy differs from the local
        // log in both fields.
        Cloud.Write(CloudVR(ids.V, text ?? "Quest 3", text));
    }

    /// <summary>
    /// Apart from the two device fields, every value matches what LocalLogs stores, in its cloud
    /// form: the pin as the string "4321" and IDs as strings or Guids.
    /// </summary>
    private static UnityLog CloudVR(Guid id, string deviceModel, string deviceName = null) => new()
    {
        LogID = id, ClientID = Hub.ClientID, UserPIN = "4321", ModuleID = ModuleID.ToString(), PracticalID = PracticalID.ToString(), FPSDrop = 2.5f,
        DeviceModel = deviceModel, DeviceName = deviceName ?? "Headset 2", VRDeviceModel = "Quest Pro", SessionDuration = 600, EngagementTime = 540,
        IsModuleCompleted = true, TaskCompletionRate = 0.75f, TaskSkipRate = 0.25f, StartTime = Start, EndTime = Start.AddMinutes(10),
        CrashReportData = [new CrashData { LogType = "Exception", Message = "Null hand", StackTrace = "at Grab()", Time = "09:03", SceneName = "Theatre" }],
        LocationData = new LocationData { IP = "10.0.0.7", City = "Leeds", Loc = "53.8,-1.5" },
        AssessmentData = [new AssessmentData { QuizName = "Suturing", ScorePercent = 85 }],
        TaskData = [new TaskData { TaskName = "Scrub in", TaskStatus = "Done" }]
    };
}
