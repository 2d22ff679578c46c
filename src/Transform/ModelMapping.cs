/*
 * Static converters between the local and cloud copies of shared value types. Every method maps
 * null input to null, so callers pass optional parts straight through, and string user ids become
 * GUIDs on the way out.
 */
using SylaTor.HubSynchronization.WorkerService.LiteDbModel;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Conversions of the value types that several transformers share, between the local
    /// documents and the cloud rows.
    /// </summary>
    internal static class ModelMapping
    {
        public static ScyllaDbModel.Address ToCloud(Address address)
        {
            return address == null ? null : new ScyllaDbModel.Address
            {
                Street1 = address.Street1,
                Street2 = address.Street2,
                Area = address.Area,
                City = address.City,
                State = address.State,
                Zip = address.Zip,
                Country = address.Country
            };
        }

        /// <summary>
        /// Copies the same seven fields as ToCloud; a field added to either Address model survives
        /// a round trip only if it is added to both methods.
        /// </summary>
        public static Address ToLocal(ScyllaDbModel.Address address)
        {
            return address == null ? null : new Address
            {
                Street1 = address.Street1,
                Street2 = address.Street2,
                Area = address.Area,
                City = address.City,
                State = address.State,
                Zip = address.Zip,
                Country = address.Country
            };
        }

        public static List<ScyllaDbModel.ContactNumber> ToCloud(List<ContactNumber> numbers)
        {
            // An empty list gives an empty list, not null, and each number is a new object.
            return numbers?.Select(n => new ScyllaDbModel.ContactNumber { Type = n.Type, Number = n.Number, Country = n.Country }).ToList();
        }

        public static List<ContactNumber> ToLocal(List<ScyllaDbModel.ContactNumber> numbers)
        {
            return numbers?.Select(n => new ContactNumber { Type = n.Type, Number = n.Number, Country = n.Country }).ToList();
        }

        // The cloud keeps "created by" and "updated by" as (user id, system) pairs.
        public static Tuple<Guid, string> ToCloud(CreatedBy createdBy)
        {
            // Guid.Parse throws FormatException when UserId is not GUID text; the system name
            // passes through as it is.
            return createdBy == null ? null : Tuple.Create(Guid.Parse(createdBy.UserId), createdBy.System);
        }

        public static Tuple<Guid, string> ToCloudUpdatedBy(string userID)
        {
            return string.IsNullOrEmpty(userID) ? null : Tuple.Create(Guid.Parse(userID), (string)null);
        }

        public static Guid? ToGuid(string id)
        {
            // Null and "" both give null, for optional ids; whitespace or any other non-GUID text
            // throws FormatException.
            return string.IsNullOrEmpty(id) ? null : Guid.Parse(id);
        }
    }
}
