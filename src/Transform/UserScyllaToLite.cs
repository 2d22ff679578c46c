/*
 * Turns a user row from the ScyllaDB model into the LiteDB User document. When a shared LiteDB
 * service is present, it first looks up the stored user by id. A miss builds a complete new
 * document from the source row and the matching client-user row in ScyllaDB. A hit is kept as
 * stored, apart from the properties named in the change list, which are applied one by one. On a
 * hit the source row's own fields are not read.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.Service;
using SylaTor.HubSynchronization.WorkerService.Data.LiteDb;
using SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb;
using SylaTor.HubSynchronization.WorkerService.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using Cassandra;
using Newtonsoft.Json;
using User = SylaTor.HubSynchronization.LiteDbModel.User;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    public partial class UserScyllaToLite : IDataTransformer<Users, User>
    {
        private readonly ISession _session;
        /// <summary>
        /// Null when built with the single-argument constructor; Transform then skips the LiteDB
        /// lookup, so destination stays null and a fresh User is always built.
        /// </summary>
        private readonly SharedLiteDbService _sharedDbService;

        // Constructor for production use with SharedLiteDbService
        public UserScyllaToLite(ISession session, SharedLiteDbService sharedDbService)
        {
            _session = session;
            _sharedDbService = sharedDbService;
        }

        // Constructor for testing/backward compatibility
        public UserScyllaToLite(ISession session)
        {
            _session = session;
            _sharedDbService = null;
        }

        public User Transform(Users source, List<ModifiedChanges> modifiedChanges)
        {
            // Failures from either database lookup, JSON parsing or a value conversion are all
            // passed on to the caller by the catch below.
            try
            {
                User destination = null;
                
                if (_sharedDbService != null)
                {
                    destination = _sharedDbService.Execute(db =>
                    {
                        IRepository<User> liteDBRepository = new UserLiteDBRepository(db);
                        // The stored document is keyed by UserID in string form, the same form
                        // written to UserId when a new document is built.
                        return liteDBRepository.GetObject(Convert.ToString(source.UserID));
                    });
                }

                // The client id, PIN, speciality and year batch come from the client-user row, not
                // from the Users row. Without that row, ClientId becomes an empty string and the
                // others null.
                IRepository<ClientUsers> scyllaDBRepo = new ClientUsersScyllaDBRepo(_session);
                // Keyed by the same string id as the LiteDB lookup above; the result may be null,
                // which the construction below allows for.
                var clientUser = scyllaDBRepo.GetObject(Convert.ToString(source.UserID));

                // A miss, or no shared service, builds a whole document from the source row; a
                // stored document is never rebuilt from it, only patched below.
                if (destination == null)
                {
                    List<LiteDbModel.ContactNumber> contactNumber = new List<LiteDbModel.ContactNumber>();
                    // A null contact list from the source gives an empty list, not null.
                    if (source.Contacts != null)
                    {
                        foreach (ScyllaDbModel.ContactNumber number in source.Contacts)
                        {
                            contactNumber.Add(new LiteDbModel.ContactNumber()
                            {
                                Type = number.Type,
                                Number = number.Number,
                                Country = number.Country
                            });
                        }
                    }

                    // Null source parts become defaults: Address and FullName become empty
                    // objects, Roles an empty list and UpdatedOn DateTime.MinValue, while
                    // CreatedBy and UpdatedBy stay null. Both parts of the CreatedBy pair are
                    // kept, but UpdatedBy keeps only the first part, as a string.
                    destination = new User()
                    {
                        UserId = Convert.ToString(source.UserID),
                        ClientId = (clientUser != null ? Convert.ToString(clientUser.ClientID) : ""),
                        Address = (source.Address == null ? new LiteDbModel.Address() : new LiteDbModel.Address()
                        {
                            Street1 = source.Address.Street1,
                            Street2 = source.Address.Street2,
                            Area = source.Address.Area,
                            City = source.Address.City,
                            State = source.Address.State,
                            Zip = source.Address.Zip,
                            Country = source.Address.Country
                        }),
                        Contacts = contactNumber,
                        CreatedBy = (source.CreatedBy == null ? null : new LiteDbModel.CreatedBy()
                        {
                            UserId = Convert.ToString(source.CreatedBy.Item1),
                            System = source.CreatedBy.Item2
                        }),
                        CreatedOn = source.CreatedOn,
                        Email = source.Email,
                        FullName = (source.FullName == null ? new LiteDbModel.FullName() : new LiteDbModel.FullName()
                        {
                            FirstName = source.FullName.FirstName,
                            LastName = source.FullName.LastName
                        }),
                        IsActive = source.IsActive,
                        IsDeleted = source.IsDeleted,
                        IsLocked = source.IsLocked,
                        LastLogin = source.LastLogin,
                        LastPassword = source.LastPassword,
                        Password = source.Password,
                        Roles = source.Roles ?? new List<string>(),  // Handle null
                        Title = source.Title,
                        Type = source.Type,
                        UpdatedBy = source.UpdatedBy != null ? Convert.ToString(source.UpdatedBy.Item1) : null,
                        UpdatedOn = source.UpdatedOn ?? DateTime.MinValue,
                        UserName = source.UserName,
                        IsTermsAccepted = source.IsTermsAccepted,
                        IsUserGuide = source.IsUserGuide,
                        Pin = clientUser?.UserPin,
                        Speciality = clientUser?.Speciality,
                        YearBatch = clientUser?.YearBatch
                    };
                }
                else if (destination != null && modifiedChanges != null)
                {
                    // Changes apply in list order, so a later record for the same property
                    // overwrites an earlier one; a null change list returns the stored document
                    // unchanged.
                    foreach (var rec in modifiedChanges)
                    {
                        // Any name beginning with Address, such as Address.City, replaces the
                        // whole address, so NewValue must hold a complete Address as JSON; fields
                        // missing from that JSON end up at their defaults.
                        if (rec.PropertyName.StartsWith("Address"))
                        {
                            destination.Address = new LiteDbModel.Address();
                            LiteDbModel.Address modifiedAddress = JsonConvert.DeserializeObject<LiteDbModel.Address>(rec.NewValue);
                            destination.Address.Street1 = modifiedAddress.Street1;
                            destination.Address.Street2 = modifiedAddress.Street2;
                            destination.Address.Area = modifiedAddress.Area;
                            destination.Address.City = modifiedAddress.City;
                            destination.Address.State = modifiedAddress.State;
                            destination.Address.Country = modifiedAddress.Country;
                            destination.Address.Zip = modifiedAddress.Zip;
                        }
                        else if (rec.PropertyName.StartsWith("Contacts"))
                        {
                            // Contacts are replaced, not merged: the JSON array in NewValue
                            // becomes the whole list.
                            destination.Contacts = new List<LiteDbModel.ContactNumber>();
                            List<LiteDbModel.ContactNumber> modifiedContactNumbers = JsonConvert.DeserializeObject<List<LiteDbModel.ContactNumber>>(rec.NewValue);
                            destination.Contacts.AddRange(modifiedContactNumbers);
                        }
                        else if (rec.PropertyName.StartsWith("FullName"))
                        {
                            // A stored document with no name gets an empty one before a single
                            // part is set.
                            if (destination.FullName == null)
                            {
                                destination.FullName = new LiteDbModel.FullName();
                            }
                            // Only these two dotted names set a part, and they take NewValue as
                            // plain text; any other FullName.X name sets nothing.
                            switch (rec.PropertyName)
                            {
                                case "FullName.FirstName":
                                    {
                                        destination.FullName.FirstName = rec.NewValue;
                                        break;
                                    }
                                case "FullName.LastName":
                                    {
                                        destination.FullName.LastName = rec.NewValue;
                                        break;
                                    }

                            }
                            // The bare name FullName takes a JSON object instead and replaces both
                            // parts at once, e.g. {"FirstName":"A","LastName":"B"}.
                            if (rec.PropertyName == "FullName")
                            {
                                destination.FullName = new LiteDbModel.FullName();
                                LiteDbModel.FullName modifiedFullName = JsonConvert.DeserializeObject<LiteDbModel.FullName>(rec.NewValue);
                                destination.FullName = modifiedFullName;
                            }
                        }
                        else if (rec.PropertyName == "Roles")
                        {
                            // NewValue holds a JSON array of role names, e.g. ["Admin","User"],
                            // which replaces the whole list.
                            List<string> modifiedRoles = JsonConvert.DeserializeObject<List<string>>(rec.NewValue);
                            destination.Roles = modifiedRoles;
                        }
                        else if (rec.PropertyName == "UpdatedBy")
                        {
                            // Here UpdatedBy takes NewValue as it is, while a new document stores
                            // the first part of the source pair.
                            destination.UpdatedBy = rec.NewValue;
                        }
                        else
                        {
                            // Any other name is looked up as a public property with exactly that
                            // name and casing; a name that matches no property is skipped.
                            var propInfo = destination.GetType().GetProperty(rec.PropertyName);
                            if (propInfo != null)
                            {
                                switch (propInfo.Name)
                                {
                                    case "IsActive":
                                    case "IsLocked":
                                    case "IsDeleted":
                                    case "IsTermsAccepted":
                                    case "IsUserGuide":
                                        {
                                            // Convert.ToBoolean accepts "True" or "false" in any
                                            // casing; other text, such as "1", throws
                                            // FormatException, which leaves through the catch
                                            // below.
                                            bool value = Convert.ToBoolean(rec.NewValue);
                                            propInfo.SetValue(destination, value);
                                            break;
                                        }
                                    case "UpdatedOn":
                                    case "LastLogin":
                                    case "CreatedOn":
                                    case "LastPassword":
                                        {
                                            // These four are set as DateTime values parsed from
                                            // the text with the current culture; text that cannot
                                            // be read as a date throws FormatException.
                                            DateTime value = Convert.ToDateTime(rec.NewValue);
                                            propInfo.SetValue(destination, value);
                                            break;
                                        }
                                    default:
                                        {
                                            // Every remaining property gets NewValue as a string;
                                            // SetValue throws ArgumentException if that property
                                            // is not string-typed.
                                            propInfo.SetValue(destination, rec.NewValue);
                                            break;
                                        }
                                }
                            }
                        }
                    }
                }
                return destination;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
