/*
 * Reads and writes client records in the clients table, whose address, contacts and machines are
 * stored as user-defined CQL types. The constructor registers how each of those types maps to a
 * .NET class on the shared session, and the reads and writes in this class rely on that mapping to
 * convert those columns. Reads use a Mapper built per call. Inserts and updates go through the
 * LINQ Table and are keyed on ClientID alone. A failed insert that reaches no host is logged to
 * the console, host by host, and then rethrown.
 */
using Cassandra;
using Cassandra.Data.Linq;
using Cassandra.Mapping;
using SylaTor.HubSynchronization.ScyllaDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.ScyllaDb
{
    public class ClientScyllaDBRepo : IRepository<Clients>
    {
        private readonly ISession _session;
        public ClientScyllaDBRepo(ISession session)
        {
            _session = session;

            // Each UdtMap ties a CQL user-defined type name to a class and each of its fields to a
            // property. ContactPerson.Numbers maps to "numbers", which is meant to hold
            // contact_number values, and that type is registered in this same call. A field left
            // out of a map is not read or written.
            session.UserDefinedTypes.Define(
                UdtMap.For<Address>("address")
                .Map(a => a.Street1, "street1")
                .Map(a => a.Street2, "street2")
                .Map(a => a.Area, "area")
                .Map(a => a.City, "city")
                .Map(a => a.State, "state")
                .Map(a => a.Zip, "zip")
                .Map(a => a.Country, "country"),

                UdtMap.For<ContactPerson>("contact_person")
                .Map(a => a.Name, "name")
                .Map(a => a.Title, "title")
                .Map(a => a.Email, "email")
                .Map(a => a.Numbers, "numbers"),

                UdtMap.For<ContactNumber>("contact_number")
                .Map(a => a.Type, "type")
                .Map(a => a.Number, "number")
                .Map(a => a.Country, "country"),

                UdtMap.For<FullName>("full_name")
                .Map(a => a.FirstName, "first_name")
                .Map(a => a.LastName, "last_name"),

                UdtMap.For<Machine>("machine")
                .Map(a => a.MachineID, "machine_id")
                .Map(a => a.Name, "name")
                .Map(a => a.Type, "type")
                .Map(a => a.IsActive, "is_active")
                );
        }

        public IEnumerable<Clients> GetAll()
        {
            var mapper = new Mapper(_session);
            var clients = mapper.Fetch<Clients>("SELECT * FROM clients");
            // Rows are wrapped with AsQueryable, so any further LINQ on them runs in memory.
            return clients.AsQueryable();
        }

        public Clients GetObject(string id)
        {
            var clientMapper = new Mapper(_session);
            // Returns the single client with that client_id, or null when there is none.
            var client = clientMapper.FirstOrDefault<Clients>("SELECT * FROM clients WHERE client_id=?", id);
            return client;
        }

        public void Insert(Clients item)
        {
            try
            {
                var table = new Table<Clients>(_session);
                // Every column is copied onto a fresh entity, UDT values included, which the
                // driver writes by the mappings above. The insert overwrites any client with the
                // same ClientID.
                var newItem = new Clients()
                {
                    ClientID = item.ClientID,
                    Address = item.Address,
                    Contacts = item.Contacts,
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    IsActive = item.IsActive,
                    IsDeleted = item.IsDeleted,
                    Machines = item.Machines,
                    Name = item.Name,
                    Type = item.Type,
                    UpdatedBy = item.UpdatedBy,
                    UpdatedOn = item.UpdatedOn
                };
                var insertQuery = table.Insert(newItem);
                insertQuery.Execute();
            }
            catch (NoHostAvailableException noHostEx)
            {
                Console.WriteLine("❌ Connection failed. No host available.");

                // Errors holds one entry per host that was tried, and each one is printed with its
                // message.
                foreach (var error in noHostEx.Errors)
                {
                    Console.WriteLine($"Host {error.Key} error: {error.Value.Message}");
                }
                // Rethrown as-is, so the caller sees the original stack trace.
                throw;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Update(Clients item)
        {
            try
            {
                var table = new Table<Clients>(_session);
                // Sets every non-key column from item, CreatedBy and CreatedOn too, so the caller
                // must pass the stored values for fields it means to keep, or they are
                // overwritten. A ClientID that does not exist yet creates a new row.
                var updateQuery = table.Where(c => c.ClientID == item.ClientID)
                    .Select(u => new Clients
                    {
                        Address = item.Address,
                        Contacts = item.Contacts,
                        CreatedBy = item.CreatedBy,
                        CreatedOn = item.CreatedOn,
                        IsActive = item.IsActive,
                        IsDeleted = item.IsDeleted,
                        Machines = item.Machines,
                        Name = item.Name,
                        Type = item.Type,
                        UpdatedBy = item.UpdatedBy,
                        UpdatedOn = item.UpdatedOn
                    }).Update();
                updateQuery.Execute();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
