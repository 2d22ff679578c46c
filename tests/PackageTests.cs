/*
 * Checks how package_practicals rows become a local Package tree. Folders come from each row's
 * TopicPath, topics hold their practicals, and practicals are ordered by order and then title.
 * Area and speciality names are looked up in area_speciality, the expiry comes from
 * client_packages, each practical's module from module_practicals, and the image from blob
 * storage. Other tests cover a rebuild that names its changes, packages deleted or not licensed to
 * the client, practicals without a module row, and a cut-off image download.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using Xunit;

namespace HubSynchronization.Tests;

public class PackageTests
{
    /// <summary>
    /// A new package id per test, so no earlier blob or row belongs to it.
    /// </summary>
    private readonly Guid package = Guid.NewGuid();

    public PackageTests() => Cloud.Reset();

    [Fact]
    public async Task A_package_is_rebuilt_with_its_sorted_tree_names_expiry_and_image()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        hub.Local(db => db.GetCollection<Package>("Package").Insert(new Package { PackageID = package.ToString(), Title = "Stale" }));
        var expires = new DateTime(2031, 3, 14, 9, 30, 0);
        Cloud.Write(new ClientPackages { ClientID = Hub.ClientID.ToString(), PackageID = package, ExpiresOn = expires });
        Cloud.Write(new AreaSpeciality { AreaID = "A1", AreaName = "Medicine", SpecialityID = "S7", SpecialityName = "Cardiology" });
        var rootTopic = Guid.NewGuid();
        var nestedTopic = Guid.NewGuid();
        // Given out of order: paths listed inner folder first, practicals against their order,
        // and two practicals of equal order stored against their titles.
        var practicals = new[]
        {
            AddPractical(nestedTopic, "ECG", 2, "Reading ECG", 1, new Folder { PathOrder = 2, Title = "Cardio" }, new Folder { PathOrder = 1, Title = "Year 1" }),
            AddPractical(rootTopic, "Basics", 1, "Suturing", 3),
            AddPractical(rootTopic, "Basics", 1, "Beta", 1),
            AddPractical(rootTopic, "Basics", 1, "Alpha", 1),
            AddPractical(rootTopic, "Basics", 1, "Airway", 2),
        };
        Cloud.UploadImage("eo-hub-package-images", package, new byte[] { 1, 2, 3 });
        // The entity id joins package, topic and practical with "~".
        var row = hub.AddCloudPending("package_practicals", $"{package}~{nestedTopic}~{practicals[0]}");

        await hub.Sync();

        var local = Assert.Single(hub.Local(db => db.GetCollection<Package>("Package").FindAll().ToList()));
        Assert.Equal(("Anatomy Pack", "Hands-on anatomy", "pack.jpg"), (local.Title, local.Description, local.ImageURL));
        Assert.Equal(("Medicine", "Cardiology", expires), (local.Area, local.Speciality, local.ExpiresOn));
        // Folders come before topics even when the topic's order is lower.
        Assert.Equal(new[] { "Folder:Year 1", "Topic:Basics" }, local.Children.Select(c => c.NodeType + ":" + c.Title));
        var cardio = Assert.Single(local.Children[0].Children);
        Assert.Equal("Folder:Cardio", cardio.NodeType + ":" + cardio.Title);
        var ecg = Assert.Single(cardio.Children);
        // A topic node keeps the topic's id in PackageFolderID.
        Assert.Equal(("Topic", nestedTopic.ToString()), (ecg.NodeType, ecg.PackageFolderID));
        Assert.Equal("Reading ECG", Assert.Single(ecg.Practicals).Title);
        // Alpha and Beta share order 1 and are sorted by title, followed by Airway (2) and
        // Suturing (3).
        Assert.Equal(new[] { "Alpha", "Beta", "Airway", "Suturing" }, local.Children[1].Practicals.Select(p => p.Title));
        var suturing = local.Children[1].Practicals[3];
        // The practical's module is the one its module_practicals row names, rebuilt here with
        // ModuleOf.
        Assert.Equal((practicals[1].ToString(), ModuleOf(practicals[1]).ToString()), (suturing.PracticalID, suturing.Module));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(hub.PackageImages, $"{package}.jpg")));
        Assert.Equal("S", Cloud.Status(row));
    }

    [Fact]
    public async Task A_package_entry_naming_its_changes_rebuilds_the_package_with_the_new_values()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        hub.Local(db => db.GetCollection<Package>("Package").Insert(new Package { PackageID = package.ToString(), Title = "Anatomy Pack" }));
        Cloud.Write(new ClientPackages { ClientID = Hub.ClientID.ToString(), PackageID = package });
        var topic = Guid.NewGuid();
        var practical = AddPractical(topic, "Basics", 1, "Advanced suturing", 1);
        // The cloud row already holds the new title, and the rebuilt package shows it.
        var row = hub.AddCloudPending("package_practicals", $"{package}~{topic}~{practical}",
            Cloud.Change("PracticalTitle", "Advanced suturing", "Suturing"));

        await hub.Sync();

        var local = hub.LocalOne<Package>("Package", p => p.PackageID == package.ToString());
        Assert.Equal("Advanced suturing", Assert.Single(Assert.Single(local.Children).Practicals).Title);
        Assert.Equal("S", Cloud.Status(row));
    }

    [Fact]
    public async Task A_package_is_removed_and_not_rebuilt_when_deleted_or_not_the_clients()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        // Both packages exist locally with one practical row each. Only the deleted one has a
        // client_packages row, marked IsDeleted; the foreign one has none.
        Guid deleted = Guid.NewGuid(), foreign = Guid.NewGuid();
        foreach (var id in new[] { deleted, foreign })
        {
            hub.Local(db => db.GetCollection<Package>("Package").Insert(new Package { PackageID = id.ToString(), Title = "Anatomy Pack" }));
            AddPractical(Guid.NewGuid(), "Basics", 1, "Suturing", 1, true, id);
        }
        Cloud.Write(new ClientPackages { ClientID = Hub.ClientID.ToString(), PackageID = deleted, IsDeleted = true });
        var deletedRow = hub.AddCloudPending("client_packages", deleted.ToString());
        var foreignRow = hub.AddCloudPending("client_packages", foreign.ToString());

        await hub.Sync();

        // Both local packages are gone: the foreign one is removed before its entry fails.
        Assert.Empty(hub.Local(db => db.GetCollection<Package>("Package").FindAll().ToList()));
        Assert.Equal("S", Cloud.Status(deletedRow));
        // A package missing from the client's list fails after the removal and stays pending.
        Assert.Equal("P", Cloud.Status(foreignRow));
        Assert.Contains("[Error]", hub.Log);
    }

    [Fact]
    public async Task A_practical_without_a_module_is_left_out_and_the_rest_is_built()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        Cloud.Write(new ClientPackages { ClientID = Hub.ClientID.ToString(), PackageID = package });
        var topic = Guid.NewGuid();
        var kept = AddPractical(topic, "Basics", 1, "Suturing", 1);
        // The orphan has no module_practicals row; passing the package id is needed to reach the
        // overload that takes the module flag.
        var orphan = AddPractical(topic, "Basics", 1, "Orphan", 2, false, package);
        var row = hub.AddCloudPending("package_practicals", $"{package}~{topic}~{orphan}");

        await hub.Sync();

        var local = hub.LocalOne<Package>("Package", p => p.PackageID == package.ToString());
        Assert.Equal(("Unknown Area", "Unknown Speciality"), (local.Area, local.Speciality));
        // Only the practical that has a module row is built, and the entry still counts as synced.
        var practical = Assert.Single(Assert.Single(local.Children).Practicals);
        Assert.Equal(kept.ToString(), practical.PracticalID);
        Assert.Equal("S", Cloud.Status(row));
    }

    [Fact]
    public async Task An_image_download_cut_off_partway_leaves_no_image_to_be_trusted_later()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        Cloud.Write(new ClientPackages { ClientID = Hub.ClientID.ToString(), PackageID = package });
        AddPractical(Guid.NewGuid(), "Basics", 1, "Suturing", 1);
        // The entity id is just the package id.
        hub.AddCloudPending("package_practicals", package.ToString());
        using var storage = new CutOffStorage();

        await hub.Sync(storage: storage.ConnectionString);

        // The package is built from its rows even though the image download broke off.
        Assert.Equal("Anatomy Pack", hub.LocalOne<Package>("Package", _ => true).Title);
        Assert.False(File.Exists(Path.Combine(hub.PackageImages, $"{package}.jpg")));
    }

    // One package_practicals row (of this test's package unless another is named), and its
    // module_practicals row unless module is false; returns the practical's id.
    private Guid AddPractical(Guid topic, string topicTitle, int topicOrder, string title, int order, params Folder[] path) =>
        AddPractical(topic, topicTitle, topicOrder, title, order, true, package, path);

    /// <summary>
    /// Package fields are the same on every row. The module_practicals row carries only ids and the
    /// title, which is enough for the practical's module link.
    /// </summary>
    private Guid AddPractical(Guid topic, string topicTitle, int topicOrder, string title, int order, bool module, Guid package, params Folder[] path)
    {
        var practical = Guid.NewGuid();
        Cloud.Write(new PackagePracticals
        {
            PackageID = package, TopicID = topic, PracticalID = practical,
            Title = "Anatomy Pack", Description = "Hands-on anatomy", ImageURL = "pack.jpg", IsActive = true,
            TopicTitle = topicTitle, TopicOrder = topicOrder, TopicPath = path.ToList(),
            PracticalTitle = title, PracticalOrder = order,
            Specialities = new List<Tuple<string, string>> { Tuple.Create("A1", "S7") },
            CreatedBy = Tuple.Create(Guid.NewGuid(), "Admin"), CreatedOn = DateTime.Now
        });
        // When module is false, no module_practicals row is written for this practical.
        if (module) Cloud.Write(new ModulePracticals { ModuleID = ModuleOf(practical), PracticalID = practical, PracticalTitle = title });
        return practical;
    }

    // Each practical gets a module id derived from its own, so the test can name it later.
    private static Guid ModuleOf(Guid practical)
    {
        // Flipping every bit of the first byte gives a different id that the same function can
        // compute again, so each practical's module can be recomputed later; for example, a first
        // byte of 0x12 becomes 0xED.
        var bytes = practical.ToByteArray();
        bytes[0] ^= 0xFF;
        return new Guid(bytes);
    }


}
