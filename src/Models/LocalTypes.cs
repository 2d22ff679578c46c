/*
 * Holds the small classes that local documents embed, such as addresses, contacts, names, machines
 * and the VR analytics sub-records. LiteDB stores each as a nested subdocument inside its parent.
 * They mirror the cloud model's user-defined types field for field, with two differences:
 * LocationData spells its address field Ip instead of IP, and CreatedBy replaces the cloud tuple
 * of Guid and string.
 */
namespace SylaTor.HubSynchronization.WorkerService.LiteDbModel
{
    // Value types embedded in the local documents.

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

    public class CreatedBy
    {
        /// <summary>
        /// The cloud rows hold created_by as a Tuple&lt;Guid, string&gt; instead of this
        /// two-property object, and UserId here is a string.
        /// </summary>
        public string UserId { get; set; }
        public string System { get; set; }
    }

    public class Machine
    {
        public string MachineID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsActive { get; set; }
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
        public string Ip { get; set; }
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
}
