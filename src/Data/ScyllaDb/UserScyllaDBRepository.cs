/*
 * Reads and writes user records in the users table over a Cassandra/Scylla session. The
 * constructor maps the address, contact_number and full_name user-defined types onto C# classes so
 * values of those types can be read and written. Lookups go by a Guid user_id, and strings that do
 * not parse as a Guid give null. Insert and Update carry the same set of user properties, and
 * Update overwrites all of them for the matching UserID. Delete throws NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;

namespace SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class UserScyllaDBRepository : IRepository<Users>
    {
        private readonly ISession _session;
        public UserScyllaDBRepository(ISession session)
        {
            _session = session;
            // The UDT mappings are registered on the shared session each time this repository is
            // built, and each Map pairs a C# property with the named UDT field.
            _session.UserDefinedTypes.Define(
                UdtMap.For<Address>("address")
                .Map(a => a.Street1, "street1")
                .Map(a => a.Street2, "street2")
                .Map(a => a.Area, "area")
                .Map(a => a.City, "city")
                .Map(a => a.State, "state")
                .Map(a => a.Zip, "zip")
                .Map(a => a.Country, "country"),

                UdtMap.For<ContactNumber>("contact_number")
                .Map(a=>a.Type,"type")
                .Map(a=>a.Number,"number")
                .Map(a=>a.Country,"country"),

                UdtMap.For<FullName>("full_name")
                .Map(a=>a.FirstName,"first_name")
                .Map(a=>a.LastName,"last_name")
                );

        }
        public void Delete(Users item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<Users> GetAll()
        {
            var mapper = new Mapper(_session);
            var result = mapper.Fetch<Users>("SELECT * FROM users");
            // Fetches every row of users; AsQueryable only wraps the results, so further LINQ runs
            // in memory.
            return result.AsQueryable();
        }

        public Users GetObject(string id)
        {
            // A non-Guid id returns null before any query runs.
            if (!Guid.TryParse(id, out var userID))
                return null;
            var mapper = new Mapper(_session);
            var result = mapper.FirstOrDefault<Users>("SELECT * FROM users WHERE user_id=?", userID);
            return result;
        }

        public void Insert(Users item)
        {
            try {
                var table = new Table<Users>(_session);
                // Only the listed properties are carried into the inserted object; any other
                // property of the input is left at its default.
                var userDetails = new Users
                {
                    UserID = item.UserID,
                    Address = item.Address,
                    Contacts = item.Contacts,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    Email = item.Email,
                    FullName = item.FullName,
                    IsActive = item.IsActive,
                    IsDeleted = item.IsDeleted,
                    IsLocked = item.IsLocked,
                    LastLogin = item.LastLogin,
                    LastPassword = item.LastPassword,
                    Password = item.Password,
                    Roles = item.Roles,
                    Title = item.Title,
                    Type = item.Type,
                    UpdatedBy = item.UpdatedBy,
                    UpdatedOn = item.UpdatedOn,
                    UserName = item.UserName,
                    IsTermsAccepted = item.IsTermsAccepted,
                    IsUserGuide = item.IsUserGuide

                };
                table.Insert(userDetails).Execute();
            }
             catch( NoHostAvailableException ex)
             {
                // When no node can be reached, each host's error is written to the console, and
                // then the original exception is rethrown unchanged with throw.
                Console.WriteLine("❌ Connection failed. No host available.");
                foreach (var kvp in ex.Errors)
                {
                    Console.WriteLine($"Host {kvp.Key} error: {kvp.Value.Message}");
                }
                throw;
            }
            catch (Exception e)
            {
                // Any other exception propagates to the caller, with its stack trace now starting
                // here.
                throw e;
            }
        }

        public void Update(Users item)
        {
            var table = new Table<Users>(_session);
            // Every listed column, including CreatedBy and CreatedOn, takes the input's value, so
            // callers must pass the complete record for the row matching UserID.
            var statement = table.Where(u => u.UserID == item.UserID)
                .Select(u => new Users
                {
                    Address = item.Address,
                    Contacts = item.Contacts,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    Email = item.Email,
                    FullName = item.FullName,
                    IsActive = item.IsActive,
                    IsDeleted = item.IsDeleted,
                    IsLocked = item.IsLocked,
                    LastLogin = item.LastLogin,
                    LastPassword = item.LastPassword,
                    Password = item.Password,
                    Roles = item.Roles,
                    Title = item.Title,
                    Type = item.Type,
                    UpdatedBy = item.UpdatedBy,
                    UpdatedOn = item.UpdatedOn,
                    UserName = item.UserName,
                    IsTermsAccepted = item.IsTermsAccepted,
                    IsUserGuide = item.IsUserGuide
                })
                .Update();
            statement.Execute();
        }
    }
}
