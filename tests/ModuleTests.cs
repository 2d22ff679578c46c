/*
 * Checks how module_practicals rows, together with the client's client_modules licence and the
 * module image in blob storage, become a local Module with its Practical records and an image
 * file. Each test writes cloud rows, leaves a pending log_sync row for the hub, runs one sync, and
 * compares the local records, the image file and the row's status. The tests cover a first build,
 * a rebuild after rows change, several modules in one run, a module not licensed to the client, a
 * missing image and a download cut off partway.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using Xunit;
using Module = SylaTor.HubSynchronization.LiteDbModel.Module;

namespace HubSynchronization.Tests;

public class ModuleTests
{
    private static readonly DateTime Expiry = new(2031, 3, 1, 12, 0, 0);
    private readonly Guid moduleID = Guid.NewGuid();
    // PracticalID order ("1…" before "2…") is the reverse of the practicals' own Order values below.
    private readonly Guid first = Id('1'), second = Id('2');

    /// <summary>
    /// Runs before every test because xUnit builds a new instance each time; moduleID is also new
    /// each time, so no blob exists for it yet.
    /// </summary>
    public ModuleTests() => Cloud.Reset();

    [Fact]
    public async Task Module_entry_builds_the_module_its_practicals_in_order_and_its_image()
    {
        using var hub = new Hub();
        // The client holds only this hub's machine.
        hub.AddClient(hub.MachineID);
        var creator = Guid.NewGuid();
        WriteRow(second, "Suturing", 1, creator);
        WriteRow(first, "Knots", 2, creator);
        License(Hub.ClientID.ToString());
        var image = new byte[] { 0xFF, 0xD8, 1, 2, 3 };
        UploadImage(image);
        // The entity id is just the module id.
        var row = hub.AddCloudPending("module_practicals", moduleID.ToString());

        await hub.Sync();

        var module = LocalModule(hub);
        Assert.Equal(("Surgery Basics", "VR basics", "Learn to suture", "https://img/m.jpg"),
            (module.Title, module.Description, module.Overview, module.ImageURL));
        // Size 512.5 is stored as the string "512.5", and CreatedBy keeps only the creator's guid,
        // not the "Admin" name.
        Assert.Equal(("SurgeryBuild", "1.4.2", "512.5", creator.ToString()),
            (module.BuildName, module.Version, module.SpaceRequired, module.CreatedBy));
        Assert.Equal(Expiry, module.ExpiryDate!.Value, TimeSpan.FromSeconds(1));
        Assert.Equal(new[] { first.ToString(), second.ToString() }, module.Practicals.Select(p => p.PracticalID));
        Assert.Equal(new[] { "Knots", "Suturing" }, module.Practicals.Select(p => p.Title));
        var practical = hub.LocalOne<Practical>("Practical", p => p.PracticalID == second.ToString());
        Assert.Equal(("Suturing", "About Suturing", 1, moduleID.ToString()),
            (practical.Title, practical.Description, practical.Order, practical.Module));
        // The local file must hold exactly the uploaded bytes.
        Assert.Equal(image, File.ReadAllBytes(ImagePath(hub)));
        Assert.Equal("S", Cloud.Status(row));
    }

    [Fact]
    public async Task Changed_cloud_rows_replace_module_and_practicals_on_the_next_entry()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        WriteRow(first, "Knots", 1);
        WriteRow(second, "Suturing", 2);
        License(Hub.ClientID.ToString());
        hub.AddCloudPending("module_practicals", moduleID.ToString());
        await hub.Sync();

        // The second practical's row is deleted, and the first is rewritten with a new module
        // title, before the next entry triggers a rebuild.
        DeleteRow(second);
        WriteRow(first, "Knots", 1, title: "Surgery Advanced");
        // The client_modules table and the "module~practical" key lead to the same rebuild.
        var row = hub.AddCloudPending("client_modules", $"{moduleID}~{first}");
        await hub.Sync();

        var module = LocalModule(hub);
        Assert.Equal("Surgery Advanced", module.Title);
        Assert.Equal(new[] { first.ToString() }, module.Practicals.Select(p => p.PracticalID));
        // One Module remains, and the Practical collection holds only the first practical, so the
        // deleted practical is also removed locally.
        Assert.Single(hub.Local(db => db.GetCollection<Module>("Module").FindAll().ToList()));
        Assert.Equal(new[] { first.ToString() },
            hub.Local(db => db.GetCollection<Practical>("Practical").FindAll().Select(p => p.PracticalID).ToList()));
        Assert.Equal("S", Cloud.Status(row));
    }

    [Fact]
    public async Task Modules_given_together_all_land_with_their_images_in_one_run()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        // Three modules, each with its own row, licence and image. Each image holds that module's
        // guid bytes, so every file can be matched to its module.
        var modules = new[] { moduleID, Guid.NewGuid(), Guid.NewGuid() };
        var rows = modules.Select(module =>
        {
            WriteRow(Guid.NewGuid(), "Knots", 1, module: module);
            License(Hub.ClientID.ToString(), module);
            UploadImage(module.ToByteArray(), module);
            return hub.AddCloudPending("module_practicals", module.ToString());
        }).ToList();

        await hub.Sync();

        foreach (var module in modules)
        {
            Assert.Equal("Knots", Assert.Single(LocalModule(hub, module).Practicals).Title);
            Assert.Equal(module.ToByteArray(), File.ReadAllBytes(ImagePath(hub, module)));
        }
        Assert.Equal(new[] { "S", "S", "S" }, rows.Select(Cloud.Status));
    }

    [Fact]
    public async Task Module_missing_from_the_clients_modules_is_logged_and_the_local_module_stays()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        // A local module and practical with old values show that a failed entry leaves them
        // untouched.
        hub.Local(db =>
        {
            var practical = new Practical { PracticalID = first.ToString(), Title = "Old practical", Module = moduleID.ToString() };
            db.GetCollection<Practical>("Practical").Insert(practical);
            db.GetCollection<Module>("Module").Insert(new Module
            {
                ModuleID = moduleID.ToString(), Title = "Old title", Practicals = new List<Practical> { practical }
            });
        });
        WriteRow(first, "Knots", 1);
        WriteRow(second, "Suturing", 2);
        License(Guid.NewGuid().ToString()); // licensed to another client only
        var row = hub.AddCloudPending("module_practicals", moduleID.ToString());

        await hub.Sync();

        // The error is logged with the row's LogID, the run still reaches "Synchronization
        // Completed", and the row stays "P".
        Assert.Contains("[Error]", hub.Log);
        Assert.Contains(row.LogID.ToString(), hub.Log);
        Assert.Contains("Synchronization Completed", hub.Log);
        var module = LocalModule(hub);
        Assert.Equal("Old title", module.Title);
        Assert.Equal("Old practical", Assert.Single(module.Practicals).Title);
        Assert.Equal("Old practical", hub.LocalOne<Practical>("Practical", p => p.PracticalID == first.ToString()).Title);
        // The second practical was never created locally, because nothing was rebuilt.
        Assert.Null(hub.LocalOne<Practical>("Practical", p => p.PracticalID == second.ToString()));
        Assert.Equal("P", Cloud.Status(row));
    }

    [Fact]
    public async Task Missing_image_leaves_no_file_and_an_image_already_there_is_kept()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        WriteRow(first, "Knots", 1);
        License(Hub.ClientID.ToString());
        var row = hub.AddCloudPending("module_practicals", moduleID.ToString());

        await hub.Sync();

        // No image was uploaded for this module, so no file is written and the entry still
        // succeeds.
        Assert.False(File.Exists(ImagePath(hub)));
        Assert.Equal("Surgery Basics", LocalModule(hub).Title);
        Assert.Equal("S", Cloud.Status(row));
        Assert.Contains("Synchronization Completed", hub.Log);

        // A file already at the path is kept, even though a different image now exists in storage.
        var local = new byte[] { 9, 9, 9 };
        File.WriteAllBytes(ImagePath(hub), local);
        UploadImage(new byte[] { 0xFF, 0xD8, 7 });
        row = hub.AddCloudPending("module_practicals", moduleID.ToString());

        await hub.Sync();

        Assert.Equal(local, File.ReadAllBytes(ImagePath(hub)));
        Assert.Equal("S", Cloud.Status(row));
    }

    [Fact]
    public async Task An_image_download_cut_off_partway_leaves_no_image_to_be_trusted_later()
    {
        using var hub = new Hub();
        hub.AddClient(hub.MachineID);
        WriteRow(first, "Knots", 1);
        License(Hub.ClientID.ToString());
        hub.AddCloudPending("module_practicals", moduleID.ToString());
        using var storage = new CutOffStorage();

        // The cut-off endpoint replaces blob storage for this run only; the module is still built.
        await hub.Sync(storage: storage.ConnectionString);

        Assert.Equal("Surgery Basics", LocalModule(hub).Title);
        Assert.False(File.Exists(ImagePath(hub)));
    }

    /// <summary>
    /// Replaces the first hex digit of a new guid with lead, so the first id sorts before the
    /// second by its text.
    /// </summary>
    private static Guid Id(char lead) => Guid.Parse(lead + Guid.NewGuid().ToString()[1..]);

    /// <summary>
    /// Every row shares the same module fields, so one row's values decide the module's title,
    /// build and image URL. CreatedOn lies ten days back.
    /// </summary>
    private void WriteRow(Guid practicalID, string practicalTitle, int order, Guid? creator = null, string title = "Surgery Basics", Guid? module = null) =>
        Cloud.Write(new ModulePracticals
        {
            ModuleID = module ?? moduleID,
            PracticalID = practicalID,
            Title = title,
            Description = "VR basics",
            Overview = "Learn to suture",
            ImageURL = "https://img/m.jpg",
            BuildInfo = new VRBuild { Name = "SurgeryBuild", Version = "1.4.2", SizeInMB = 512.5 },
            PracticalTitle = practicalTitle,
            PracticalDescription = "About " + practicalTitle,
            PracticalOrder = order,
            Specialities = new List<Tuple<string, string>>(),
            IsActive = true,
            CreatedBy = Tuple.Create(creator ?? Guid.NewGuid(), "Admin"),
            CreatedOn = DateTime.Now.AddDays(-10)
        });

    /// <summary>
    /// With no module given, the licence is for this test's module.
    /// </summary>
    private void License(string clientID, Guid? module = null) =>
        Cloud.Write(new ClientModules { ClientID = clientID, ModuleID = module ?? moduleID, ExpiresOn = Expiry });

    /// <summary>
    /// Deletes by module and practical id through plain SQL, using positional parameters.
    /// </summary>
    private void DeleteRow(Guid practicalID) =>
        Cloud.Execute("DELETE FROM module_practicals WHERE module_id=$1 AND practical_id=$2", moduleID, practicalID);

    private void UploadImage(byte[] bytes, Guid? module = null) => Cloud.UploadImage("eo-hub-module-images", module ?? moduleID, bytes);

    /// <summary>
    /// The image path is the module id plus ".jpg" under the hub's module image folder.
    /// </summary>
    private string ImagePath(Hub hub, Guid? module = null) => Path.Combine(hub.ModuleImages, $"{module ?? moduleID}.jpg");

    private Module LocalModule(Hub hub, Guid? module = null) =>
        hub.LocalOne<Module>("Module", m => m.ModuleID == (module ?? moduleID).ToString());

}
