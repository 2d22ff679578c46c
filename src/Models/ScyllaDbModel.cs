/*
 * Maps the cloud keyspace's rows with the DataStax C# driver's mapping attributes: Table gives the
 * table name, and each Column gives the CQL column a property reads and writes. Tuple<Guid,
 * string> properties map to CQL tuples and List properties to CQL lists. The classes under the
 * "User-defined types" heading are values embedded in columns rather than rows of their own.
 * Several tables parallel local LiteDB documents but differ in id types, nullability and extra
 * columns.
 */
using Cassandra.Mapping.Attributes;

namespace SylaTor.HubSynchronization.ScyllaDbModel
{
    // Rows of the cloud keyspace. Table and column names are the ones the repositories' CQL uses;
    // the user-defined types below are mapped to their fields by the repositories' UdtMap calls.

    [Table("areas")]
    public class Area
    {
        [Column("area_id")] public string AreaID { get; set; }
        [Column("title")] public string Title { get; set; }
        /// <summary>
        /// Holds speciality ids only, whereas the local Area embeds whole Speciality documents.
        /// </summary>
        [Column("specialities")] public List<string> Specialities { get; set; }
    }

    [Table("area_speciality")]
    public class AreaSpeciality
    {
        /// <summary>
        /// Each row pairs one area with one speciality and repeats both names, so an area's name is
        /// stored once per speciality row.
        /// </summary>
        [Column("area_id")] public string AreaID { get; set; }
        [Column("area_name")] public string AreaName { get; set; }
        [Column("speciality_id")] public string SpecialityID { get; set; }
        [Column("speciality_name")] public string SpecialityName { get; set; }
    }

    [Table("client_machines")]
    public class ClientMachines
    {
        [Column("client_id")] public string ClientID { get; set; }
        [Column("machine_id")] public string MachineID { get; set; }
        [Column("is_active")] public bool IsActive { get; set; }
        [Column("last_synced_on")] public DateTime LastSyncedOn { get; set; }
    }

    [Table("client_modules")]
    public class ClientModules
    {
        [Column("client_id")] public string ClientID { get; set; }
        /// <summary>
        /// A Guid here, while the local Module keys itself with a string ModuleID.
        /// </summary>
        [Column("module_id")] public Guid ModuleID { get; set; }
        [Column("expires_on")] public DateTime? ExpiresOn { get; set; }
    }

    [Table("client_packages")]
    public class ClientPackages
    {
        [Column("client_id")] public string ClientID { get; set; }
        /// <summary>
        /// A Guid here, while the local Package uses a string PackageID.
        /// </summary>
        [Column("package_id")] public Guid PackageID { get; set; }
        [Column("expires_on")] public DateTime? ExpiresOn { get; set; }
        [Column("is_deleted")] public bool IsDeleted { get; set; }
        /// <summary>
        /// CQL tuple of a Guid and a string, where the local Client and User use a CreatedBy object
        /// with UserId and System.
        /// </summary>
        [Column("created_by")] public Tuple<Guid, string> CreatedBy { get; set; }
        [Column("created_on")] public DateTime CreatedOn { get; set; }
    }

    [Table("clients")]
    public class Clients
    {
        /// <summary>
        /// A string here, while client_users and configuration_settings hold client_id as a Guid.
        /// </summary>
        [Column("client_id")] public string ClientID { get; set; }
        [Column("name")] public string Name { get; set; }
        [Column("type")] public string Type { get; set; }
        [Column("address")] public Address Address { get; set; }
        [Column("contacts")] public List<ContactPerson> Contacts { get; set; }
        /// <summary>
        /// Each element is a Machine value embedded in the row, the same shape the local
        /// ConfigurationSettings.SelectedMachine holds.
        /// </summary>
        [Column("machines")] public List<Machine> Machines { get; set; }
        [Column("is_active")] public bool IsActive { get; set; }
        [Column("is_deleted")] public bool IsDeleted { get; set; }
        [Column("created_by")] public Tuple<Guid, string> CreatedBy { get; set; }
        [Column("created_on")] public DateTime CreatedOn { get; set; }
        [Column("updated_by")] public Tuple<Guid, string> UpdatedBy { get; set; }
        [Column("updated_on")] public DateTime? UpdatedOn { get; set; }
    }

    [Table("client_users")]
    public class ClientUsers
    {
        /// <summary>
        /// Links a user to a client by Guid. The pin, speciality and year batch kept here
        /// correspond to the local User's Pin, Speciality and YearBatch.
        /// </summary>
        [Column("client_id")] public Guid ClientID { get; set; }
        [Column("user_id")] public Guid UserID { get; set; }
        [Column("user_pin")] public string UserPin { get; set; }
        [Column("speciality")] public string Speciality { get; set; }
        [Column("year_batch")] public string YearBatch { get; set; }
    }

    [Table("configuration_settings")]
    public class ConfigurationSettings
    {
        /// <summary>
        /// Only the client id, storage settings and install path live here. The local
        /// ConfigurationSettings holds a string client id and a selected machine instead.
        /// </summary>
        [Column("client_id")] public Guid ClientID { get; set; }
        [Column("blob_storage_name")] public string BlobStorageName { get; set; }
        [Column("blob_container_name")] public string BlobContainerName { get; set; }
        [Column("storage_connection_string")] public string StorageConnectionString { get; set; }
        [Column("module_installation_path")] public string ModuleInstallationPath { get; set; }
    }

    [Table("module_practicals")]
    public class ModulePracticals
    {
        /// <summary>
        /// Each row carries both module-level columns (title, overview, image, build info, flags)
        /// and one practical's practical_-prefixed columns, so one object describes a module
        /// together with a single practical.
        /// </summary>
        [Column("module_id")] public Guid ModuleID { get; set; }
        [Column("practical_id")] public Guid PracticalID { get; set; }
        [Column("title")] public string Title { get; set; }
        [Column("description")] public string Description { get; set; }
        [Column("overview")] public string Overview { get; set; }
        [Column("image_url")] public string ImageURL { get; set; }
        /// <summary>
        /// Embedded VRBuild value with name, version and size in megabytes. The local Module keeps
        /// BuildName and Version as separate fields and SpaceRequired as a string.
        /// </summary>
        [Column("build_info")] public VRBuild BuildInfo { get; set; }
        [Column("practical_title")] public string PracticalTitle { get; set; }
        [Column("practical_description")] public string PracticalDescription { get; set; }
        [Column("practical_order")] public int PracticalOrder { get; set; }
        /// <summary>
        /// List of string pairs held as CQL tuples rather than a user-defined type.
        /// </summary>
        [Column("specialities")] public List<Tuple<string, string>> Specialities { get; set; }
        [Column("is_active")] public bool IsActive { get; set; }
        /// <summary>
        /// Like the other module-level columns, the flags are repeated on every practical row of
        /// the module.
        /// </summary>
        [Column("is_deleted")] public bool IsDeleted { get; set; }
        [Column("created_by")] public Tuple<Guid, string> CreatedBy { get; set; }
        [Column("created_on")] public DateTime CreatedOn { get; set; }
        [Column("updated_by")] public Tuple<Guid, string> UpdatedBy { get; set; }
        [Column("updated_on")] public DateTime? UpdatedOn { get; set; }
    }

    [Table("package_practicals")]
    public class PackagePracticals
    {
        /// <summary>
        /// Like module_practicals, each row joins package-level columns with one topic and one
        /// practical.
        /// </summary>
        [Column("package_id")] public Guid PackageID { get; set; }
        [Column("topic_id")] public Guid TopicID { get; set; }
        [Column("practical_id")] public Guid PracticalID { get; set; }
        [Column("title")] public string Title { get; set; }
        [Column("description")] public string Description { get; set; }
        [Column("image_url")] public string ImageURL { get; set; }
        [Column("topic_title")] public string TopicTitle { get; set; }
        [Column("topic_order")] public int TopicOrder { get; set; }
        /// <summary>
        /// A flat list of folder steps, each with a PathOrder and a Title, whereas the local
        /// Package nests PackageFolder objects in a tree.
        /// </summary>
        [Column("topic_path")] public List<Folder> TopicPath { get; set; }
        [Column("practical_title")] public string PracticalTitle { get; set; }
        [Column("practical_description")] public string PracticalDescription { get; set; }
        [Column("practical_order")] public int PracticalOrder { get; set; }
        [Column("specialities")] public List<Tuple<string, string>> Specialities { get; set; }
        [Column("is_active")] public bool IsActive { get; set; }
        [Column("is_deleted")] public bool IsDeleted { get; set; }
        [Column("created_by")] public Tuple<Guid, string> CreatedBy { get; set; }
        [Column("created_on")] public DateTime CreatedOn { get; set; }
        [Column("updated_by")] public Tuple<Guid, string> UpdatedBy { get; set; }
        [Column("updated_on")] public DateTime? UpdatedOn { get; set; }
    }

    [Table("log_practicals")]
    public class PracticalLog
    {
        [Column("log_id")] public Guid LogID { get; set; }
        [Column("client_id")] public Guid ClientID { get; set; }
        [Column("machine_id")] public string MachineID { get; set; }
        /// <summary>
        /// A Guid here, while the local PracticalActivityLog keeps LoggedInUser as a string; its
        /// other ids are Guids here and strings locally too.
        /// </summary>
        [Column("logged_in_user")] public Guid LoggedInUser { get; set; }
        [Column("practical_user")] public string PracticalUser { get; set; }
        [Column("practical_id")] public Guid PracticalID { get; set; }
        [Column("package_id")] public Guid? PackageID { get; set; }
        [Column("module_id")] public Guid? ModuleID { get; set; }
        [Column("start_time")] public DateTime StartTime { get; set; }
        [Column("end_time")] public DateTime? EndTime { get; set; }
        /// <summary>
        /// Duration and FormattedDuration have no counterpart in the local PracticalActivityLog.
        /// </summary>
        [Column("duration")] public double? Duration { get; set; }
        [Column("formatted_duration")] public string FormattedDuration { get; set; }
        [Column("created_on")] public DateTime CreatedOn { get; set; }
    }

    [Table("log_sync")]
    public class LogSync
    {
        /// <summary>
        /// Pairs field for field with the local SyncActivityLog, except that its key is named LogID
        /// and CreatedOn below is not nullable.
        /// </summary>
        [Column("log_id")] public Guid LogID { get; set; }
        [Column("client_id")] public Guid ClientID { get; set; }
        [Column("user_id")] public Guid? UserID { get; set; }
        [Column("machine_id")] public string MachineID { get; set; }
        [Column("entity_id")] public string EntityID { get; set; }
        [Column("table_name")] public string TableName { get; set; }
        [Column("status")] public string Status { get; set; }
        /// <summary>
        /// Same ModifiedChanges class the local SyncActivityLog uses, so both stores share one
        /// shape for recorded property changes.
        /// </summary>
        [Column("modified_changes")] public List<ModifiedChanges> ModifiedChanges { get; set; }
        [Column("created_on")] public DateTime CreatedOn { get; set; }
        [Column("last_tried")] public DateTime? LastTried { get; set; }
        [Column("synced_on")] public DateTime? SyncedOn { get; set; }
    }

    [Table("log_users")]
    public class UserLog
    {
        [Column("log_id")] public Guid LogID { get; set; }
        [Column("client_id")] public Guid ClientID { get; set; }
        /// <summary>
        /// A Guid here, where the local UserActivityLog holds UserID, and likewise ModuleID, as
        /// strings.
        /// </summary>
        [Column("user_id")] public Guid UserID { get; set; }
        [Column("module_id")] public Guid? ModuleID { get; set; }
        [Column("machine_id")] public string MachineID { get; set; }
        [Column("action")] public string Action { get; set; }
        [Column("created_on")] public DateTime CreatedOn { get; set; }
    }

    [Table("users")]
    public class Users
    {
        /// <summary>
        /// Keyed by a Guid, whereas the local User uses a string UserId and also carries ClientId,
        /// Pin, Speciality and YearBatch, which this table lacks.
        /// </summary>
        [Column("user_id")] public Guid UserID { get; set; }
        [Column("user_name")] public string UserName { get; set; }
        [Column("email")] public string Email { get; set; }
        [Column("password")] public string Password { get; set; }
        [Column("last_password")] public DateTime? LastPassword { get; set; }
        [Column("full_name")] public FullName FullName { get; set; }
        [Column("title")] public string Title { get; set; }
        [Column("type")] public string Type { get; set; }
        [Column("roles")] public List<string> Roles { get; set; }
        [Column("address")] public Address Address { get; set; }
        [Column("contacts")] public List<ContactNumber> Contacts { get; set; }
        [Column("is_active")] public bool IsActive { get; set; }
        [Column("is_deleted")] public bool IsDeleted { get; set; }
        [Column("is_locked")] public bool IsLocked { get; set; }
        [Column("is_terms_accepted")] public bool IsTermsAccepted { get; set; }
        [Column("is_user_guide")] public bool IsUserGuide { get; set; }
        [Column("last_login")] public DateTime? LastLogin { get; set; }
        [Column("created_by")] public Tuple<Guid, string> CreatedBy { get; set; }
        [Column("created_on")] public DateTime CreatedOn { get; set; }
        [Column("updated_by")] public Tuple<Guid, string> UpdatedBy { get; set; }
        /// <summary>
        /// Nullable here, while the local User.UpdatedOn is not.
        /// </summary>
        [Column("updated_on")] public DateTime? UpdatedOn { get; set; }
    }

    [Table("log_unity")]
    public class UnityLog
    {
        /// <summary>
        /// Counterpart of the local VRAnalytics record. UserPIN is a string here against an int
        /// locally, and there is no created_on column.
        /// </summary>
        [Column("log_id")] public Guid LogID { get; set; }
        [Column("client_id")] public Guid ClientID { get; set; }
        [Column("user_pin")] public string UserPIN { get; set; }
        [Column("module_id")] public string ModuleID { get; set; }
        [Column("practical_id")] public string PracticalID { get; set; }
        [Column("fps_drop")] public float? FPSDrop { get; set; }
        [Column("device_model")] public string DeviceModel { get; set; }
        [Column("device_name")] public string DeviceName { get; set; }
        [Column("vr_device_model")] public string VRDeviceModel { get; set; }
        [Column("session_duration")] public float? SessionDuration { get; set; }
        [Column("engagement_time")] public float? EngagementTime { get; set; }
        [Column("is_module_completed")] public bool IsModuleCompleted { get; set; }
        [Column("task_completion_rate")] public float? TaskCompletionRate { get; set; }
        [Column("task_skip_rate")] public float? TaskSkipRate { get; set; }
        /// <summary>
        /// Element types are this namespace's CrashData, AssessmentData and TaskData, distinct
        /// classes from the local ones of the same names.
        /// </summary>
        [Column("crash_report_data")] public List<CrashData> CrashReportData { get; set; }
        [Column("location_data")] public LocationData LocationData { get; set; }
        [Column("assessment_data")] public List<AssessmentData> AssessmentData { get; set; }
        [Column("task_data")] public List<TaskData> TaskData { get; set; }
        [Column("start_time")] public DateTime StartTime { get; set; }
        [Column("end_time")] public DateTime? EndTime { get; set; }
    }

    // User-defined types

    public class Address
    {
        public string Street1 { get; set; }
        public string Street2 { get; set; }
        public string Area { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
    }

    public class ContactNumber
    {
        public string Type { get; set; }
        public string Number { get; set; }
        public string Country { get; set; }
    }

    public class ContactPerson
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Email { get; set; }
        public List<ContactNumber> Numbers { get; set; }
    }

    public class FullName
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class Machine
    {
        public string MachineID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsActive { get; set; }
    }

    public class VRBuild
    {
        public string Name { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Size as a double in megabytes, while the local Module's SpaceRequired is a string.
        /// </summary>
        public double SizeInMB { get; set; }
    }

    public class Folder
    {
        /// <summary>
        /// Position of this step within a PackagePracticals.TopicPath list.
        /// </summary>
        public int PathOrder { get; set; }
        public string Title { get; set; }
    }

    public class CrashData
    {
        public string LogType { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string Time { get; set; }
        public string SceneName { get; set; }
    }

    public class LocationData
    {
        /// <summary>
        /// Spelled IP here and Ip in the local LocationData.
        /// </summary>
        public string IP { get; set; }
        public string City { get; set; }
        public string Loc { get; set; }
    }

    public class AssessmentData
    {
        public string QuizName { get; set; }
        public float ScorePercent { get; set; }
    }

    public class TaskData
    {
        public string TaskName { get; set; }
        public string TaskStatus { get; set; }
    }

    public class ModifiedChanges
    {
        /// <summary>
        /// One recorded property change, with its old and new values both kept as strings.
        /// </summary>
        public string PropertyName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
    }
}
