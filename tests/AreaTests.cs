/*
 * Tests how pulled area_speciality entries shape the local Area documents and the separate
 * Speciality collection. Cloud AreaSpeciality rows hold one area–speciality pair each. A pending
 * row is keyed "area~speciality" for a single speciality or "area" for a whole area, and carries
 * one change. After Sync, each test checks the area's embedded speciality list, the Speciality
 * collection and the pending row's status.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using Xunit;
using Area = SylaTor.HubSynchronization.LiteDbModel.Area;

namespace HubSynchronization.Tests;

public class AreaTests
{
    public AreaTests() => Cloud.Reset();

    [Fact]
    public async Task A_new_area_comes_with_every_speciality_the_cloud_holds_for_it()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        CloudSpeciality("A1", "Heart", "S1", "Cardiology");
        CloudSpeciality("A1", "Heart", "S2", "Cardiac Surgery");
        // Only S1 is named, yet both S1 and S2 are expected, because A1 is new locally and the
        // whole area is expected to be built from the cloud rows.
        var row = hub.AddCloudPending("area_speciality", "A1~S1", Cloud.Change("SpecialityName", "S1~Cardiology"));

        await hub.Sync();

        var area = LocalArea(hub, "A1");
        Assert.Equal("Heart", area.Title);
        // Titles come from the cloud SpecialityName. The order is not fixed, so both sides are
        // sorted.
        Assert.Equal(new[] { "S1:Cardiology", "S2:Cardiac Surgery" }, area.Speciality.Select(s => $"{s.SpecialityID}:{s.Title}").OrderBy(s => s));
        Assert.Equal(new[] { "S1", "S2" }, LocalSpecialities(hub).Where(s => s.IsActive).Select(s => s.SpecialityID).OrderBy(s => s));
        Assert.Equal("S", Cloud.Status(row));
    }

    [Fact]
    public async Task SpecialityName_adds_a_speciality_then_renames_and_reactivates_it()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        // Seeded titles are "Area A1" and "Title S1", so any cloud-sourced title is easy to tell
        // apart.
        SeedArea(hub, "A1", "S1");
        CloudSpeciality("A1", "Heart", "S1", "Cardiology");

        var added = hub.AddCloudPending("area_speciality", "A1~S3", Cloud.Change("SpecialityName", "S3~Neurology"));
        await hub.Sync();

        // S3 is expected to be appended after S1 inside the same Area document, not to create a
        // second area.
        Assert.Equal(new[] { "S1", "S3" }, LocalArea(hub, "A1").Speciality.Select(s => s.SpecialityID));
        Assert.Equal("Neurology", hub.LocalOne<Speciality>("Speciality", s => s.SpecialityID == "S3").Title);
        Assert.Single(hub.Local(db => db.GetCollection<Area>("Area").FindAll().ToList()));
        Assert.Equal("S", Cloud.Status(added));

        // The hub deactivates it; the rename brings it back under its new title.
        hub.Local(db =>
        {
            // An area embeds its own copy of each speciality, so deactivating S3 takes two
            // updates: one in Speciality and one in the area's list.
            var specialities = db.GetCollection<Speciality>("Speciality");
            var speciality = specialities.FindById("S3");
            speciality.IsActive = false;
            specialities.Update(speciality);
            var areas = db.GetCollection<Area>("Area");
            var area = areas.FindOne(a => a.AreaID == "A1");
            area.Speciality.Single(s => s.SpecialityID == "S3").IsActive = false;
            areas.Update(area);
        });
        // Renaming the deactivated S3 is expected to set the new title and IsActive true in both
        // places without adding a speciality, so the count stays at 2.
        var renamed = hub.AddCloudPending("area_speciality", "A1~S3", Cloud.Change("SpecialityName", "S3~Neurosurgery", "S3~Neurology"));
        await hub.Sync();

        var inArea = LocalArea(hub, "A1").Speciality.Single(s => s.SpecialityID == "S3");
        Assert.Equal(("Neurosurgery", true), (inArea.Title, inArea.IsActive));
        var local = hub.LocalOne<Speciality>("Speciality", s => s.SpecialityID == "S3");
        Assert.Equal(("Neurosurgery", true), (local.Title, local.IsActive));
        Assert.Equal(2, LocalSpecialities(hub).Count);
        Assert.Equal("S", Cloud.Status(renamed));
    }

    [Fact]
    public async Task IsDeleted_removes_one_speciality_then_the_whole_area()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        SeedArea(hub, "A1", "S1", "S2");
        // A2 is untouched by every entry, which shows that the deletes stay within A1.
        SeedArea(hub, "A2", "S9");
        // The portal has already removed S1's row; S2's is still listed for the area.
        CloudSpeciality("A1", "Heart", "S2", "Cardiac Surgery");
        CloudSpeciality("A2", "Brain", "S9", "Neurology");

        // The key names S1, so only S1 is expected to leave the area and the Speciality
        // collection.
        var one = hub.AddCloudPending("area_speciality", "A1~S1", Cloud.Change("IsDeleted", "true"));
        await hub.Sync();

        Assert.Equal(new[] { "S2" }, LocalArea(hub, "A1").Speciality.Select(s => s.SpecialityID));
        Assert.Equal(new[] { "S2", "S9" }, LocalSpecialities(hub).Select(s => s.SpecialityID).OrderBy(s => s));
        Assert.Equal("S", Cloud.Status(one));

        // The key names only A1, so the area and its remaining speciality S2 are expected to go,
        // while S9 and A2 stay.
        var whole = hub.AddCloudPending("area_speciality", "A1", Cloud.Change("IsDeleted", "true"));
        await hub.Sync();

        Assert.Null(LocalArea(hub, "A1"));
        Assert.Equal(new[] { "S9" }, LocalSpecialities(hub).Select(s => s.SpecialityID));
        Assert.NotNull(LocalArea(hub, "A2"));
        Assert.Equal("S", Cloud.Status(whole));
    }

    [Fact]
    public async Task An_entry_without_changes_is_logged_as_an_error_and_changes_nothing()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        CloudSpeciality("A1", "Heart", "S1", "Cardiology");
        // No change is attached. The test expects the error to be logged with the LogID, the sync
        // to complete, nothing to be written, and the status to stay "P".
        var row = hub.AddCloudPending("area_speciality", "A1~S1");

        await hub.Sync();

        Assert.Contains("[Error]", hub.Log);
        Assert.Contains($"LogID : {row.LogID}", hub.Log);
        Assert.Contains("ArgumentOutOfRangeException", hub.Log);
        Assert.Contains("Synchronization Completed", hub.Log);
        Assert.Null(LocalArea(hub, "A1"));
        Assert.Empty(LocalSpecialities(hub));
        Assert.Equal("P", Cloud.Status(row));
    }

    private static void CloudSpeciality(string areaID, string areaName, string specialityID, string specialityName) =>
        Cloud.Write(new AreaSpeciality { AreaID = areaID, AreaName = areaName, SpecialityID = specialityID, SpecialityName = specialityName });

    // A local area holding the given specialities, each also in the Speciality collection.
    private static void SeedArea(Hub hub, string areaID, params string[] specialityIDs)
    {
        // Each speciality starts active. The same objects are stored both in Speciality and inside
        // the area.
        var specialities = specialityIDs.Select(id => new Speciality { SpecialityID = id, Title = "Title " + id, IsActive = true }).ToList();
        hub.Local(db =>
        {
            db.GetCollection<Speciality>("Speciality").InsertBulk(specialities);
            db.GetCollection<Area>("Area").Insert(new Area { AreaID = areaID, Title = "Area " + areaID, Speciality = specialities });
        });
    }

    private static Area LocalArea(Hub hub, string areaID) => hub.LocalOne<Area>("Area", a => a.AreaID == areaID);

    private static List<Speciality> LocalSpecialities(Hub hub) =>
        hub.Local(db => db.GetCollection<Speciality>("Speciality").FindAll().ToList());

}
