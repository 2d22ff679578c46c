/*
 * Defines the documents the hub keeps in its local LiteDB store: catalog content (areas,
 * specialities, modules, practicals, packages), clients, users, configuration and several activity
 * logs. Nested objects such as Speciality.Module or Package.Children are stored inside the parent
 * document, not as references. So an Area carries its specialities, their modules and those
 * modules' practicals in one document. Change-log entries reuse the cloud ModifiedChanges type
 * directly.
 */
using LiteDB;
using SylaTor.HubSynchronization.WorkerService.LiteDbModel;

namespace SylaTor.HubSynchronization.LiteDbModel
{
    // Documents of the hub's local databases. LiteDB keys each by its "Id" or "<class>Id"
    // property; the others get an ObjectId key on insert.

    public class Area
    {
        /// <summary>
        /// Its name matches "Id" under LiteDB's case-insensitive rule, so this ObjectId is the key
        /// and AreaID is an ordinary field.
        /// </summary>
        public ObjectId id { get; set; }
        public string AreaID { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Holds full Speciality documents copied inside the area rather than linked to the
        /// "Speciality" collection. Later changes stored there do not reach this copy.
        /// </summary>
        public List<Speciality> Speciality { get; set; }
    }

    public class Speciality
    {
        public string SpecialityID { get; set; }
        public string Title { get; set; }
        public bool IsActive { get; set; }
        public List<Module> Module { get; set; }
    }

    public class Client
    {
        /// <summary>
        /// Key of the client document under the "&lt;class&gt;Id" rule.
        /// </summary>
        public string ClientID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public Address Address { get; set; }
        public List<ContactPerson> Contacts { get; set; }
        public List<Machine> Machines { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
        public CreatedBy CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string UpdatedBy { get; set; }
        /// <summary>
        /// Nullable, unlike User.UpdatedOn, so a client can be stored with no update time.
        /// </summary>
        public DateTime? UpdatedOn { get; set; }
    }

    public class User
    {
        /// <summary>
        /// Document key of the User collection, which both Update and GetObject rely on.
        /// </summary>
        public string UserId { get; set; }
        public string ClientId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public DateTime? LastPassword { get; set; }
        public FullName FullName { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public List<string> Roles { get; set; }
        public Address Address { get; set; }
        public List<ContactNumber> Contacts { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsLocked { get; set; }
        public bool IsTermsAccepted { get; set; }
        public bool IsUserGuide { get; set; }
        public DateTime? LastLogin { get; set; }
        public CreatedBy CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
        public string Pin { get; set; }
        /// <summary>
        /// Holds a plain string, not an embedded Speciality document.
        /// </summary>
        public string Speciality { get; set; }
        public string YearBatch { get; set; }
    }

    public class SyncActivityLog
    {
        /// <summary>
        /// Document key, which is what lets the sync repository's Update replace an entry in place.
        /// </summary>
        public Guid SyncActivityLogID { get; set; }
        public Guid ClientID { get; set; }
        public Guid? UserID { get; set; }
        public string MachineID { get; set; }
        public string EntityID { get; set; }
        public string TableName { get; set; }
        /// <summary>
        /// The sync repository treats "P" as pending and sets "S" when it marks an entry synced.
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// Uses the cloud model's ModifiedChanges class, so changing that class changes the shape
        /// of stored local entries too.
        /// </summary>
        public List<ScyllaDbModel.ModifiedChanges> ModifiedChanges { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? LastTried { get; set; }
        public DateTime? SyncedOn { get; set; }
    }

    public class PracticalActivityLog
    {
        /// <summary>
        /// Not named after its class, so it is not the key. LiteDB adds an ObjectId key and this
        /// stays a plain searchable field.
        /// </summary>
        public Guid LogId { get; set; }
        public string ClientID { get; set; }
        public string MachineID { get; set; }
        public string LoggedInUser { get; set; }
        public string PracticalUser { get; set; }
        public string PracticalID { get; set; }
        public string PackageID { get; set; }
        public string ModuleID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class UserActivityLog
    {
        /// <summary>
        /// Key of the document under the "&lt;class&gt;Id" rule.
        /// </summary>
        public Guid UserActivityLogID { get; set; }
        public string ClientID { get; set; }
        public string UserID { get; set; }
        public string ModuleID { get; set; }
        public string MachineID { get; set; }
        public string Action { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class VRAnalytics
    {
        /// <summary>
        /// Not the key, for the same naming reason as PracticalActivityLog.LogId.
        /// </summary>
        public Guid VRAnalyticsLogID { get; set; }
        public Guid ClientID { get; set; }
        /// <summary>
        /// An int here, while the cloud UnityLog stores the pin as a string.
        /// </summary>
        public int UserPin { get; set; }
        public string ModuleId { get; set; }
        public string PracticalId { get; set; }
        public float? FpsDrop { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceName { get; set; }
        public string VrDeviceModel { get; set; }
        public float? SessionDuration { get; set; }
        public float? EngagementTime { get; set; }
        public bool IsModuleCompleted { get; set; }
        public float? TaskCompletionRate { get; set; }
        public float? TaskSkipRate { get; set; }
        /// <summary>
        /// Starts as an empty list on a new instance, as do AssessmentData and TaskData, so code
        /// filling a fresh record needs no null check.
        /// </summary>
        public List<CrashData> CrashReportData { get; set; } = new List<CrashData>();
        public LocationData LocationData { get; set; }
        public List<AssessmentData> AssessmentData { get; set; } = new List<AssessmentData>();
        public List<TaskData> TaskData { get; set; } = new List<TaskData>();
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class Module
    {
        /// <summary>
        /// Document key; the module repository deletes by it.
        /// </summary>
        public string ModuleID { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Overview { get; set; }
        public string ImageURL { get; set; }
        public string BuildName { get; set; }
        public string Version { get; set; }
        public string SpaceRequired { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Practicals are embedded whole inside the module document.
        /// </summary>
        public List<Practical> Practicals { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
    }

    public class Practical
    {
        public string PracticalID { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// Holds the owning module as a string value rather than an embedded document.
        /// </summary>
        public string Module { get; set; }
        public bool IsDeleted { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
    }

    public class Package
    {
        public string PackageID { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImageURL { get; set; }
        public bool IsActive { get; set; }
        public string Area { get; set; }
        public string Speciality { get; set; }
        public DateTime? ExpiresOn { get; set; }
        /// <summary>
        /// Root level of a folder tree stored entirely inside the package document. Each
        /// PackageFolder can hold subfolders in Children and practicals in Practicals, to any
        /// depth.
        /// </summary>
        public List<PackageFolder> Children { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class PackageFolder
    {
        public string PackageFolderID { get; set; }
        public string Title { get; set; }
        public string NodeType { get; set; }
        public List<PackageFolder> Children { get; set; }
        public List<Practical> Practicals { get; set; }
    }

    public class ConfigurationSettings
    {
        /// <summary>
        /// Not the key. The repository finds settings by this field, and nothing stops two
        /// documents from sharing a ClientID.
        /// </summary>
        public string ClientID { get; set; }
        /// <summary>
        /// Embedded copy of one machine, kept separately from any client's Machines list.
        /// </summary>
        public Machine SelectedMachine { get; set; }
    }
}
