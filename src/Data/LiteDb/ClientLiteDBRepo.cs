/*
 * Stores and reads Client documents in the LiteDB collection "Client", with ObjectId document ids;
 * Delete throws NotImplementedException, so only insert, update and reads are usable.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class ClientLiteDBRepo : IRepository<Client>
    {
        private readonly ILiteCollection<Client> _client;
        private readonly LiteDatabase _liteDb;
        public ClientLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _client = _liteDb.GetCollection<Client>("Client", BsonAutoId.ObjectId);
        }
        public void Delete(Client item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<Client> GetAll()
        {
            return _client.FindAll();
        }

        public Client GetObject(string id)
        {
            // Matches on ClientID rather than the document id, and returns null when nothing
            // matches.
            return _client.Find(c => c.ClientID == id).FirstOrDefault();
        }

        public void Insert(Client item)
        {
            _client.Insert(item);
        }

        public void Update(Client item)
        {
            // LiteDB finds the document to replace by its id, and the bool it returns when no such
            // document exists is discarded here.
            _client.Update(item);
        }
    }
}
