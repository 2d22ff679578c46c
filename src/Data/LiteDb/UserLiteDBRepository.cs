/*
 * Keeps local User documents in the LiteDB collection "User", keyed by UserId. It supports insert,
 * lookup and whole-document replace, but no delete.
 */
using SylaTor.HubSynchronization.LiteDbModel;
using SylaTor.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Collections.Generic;
using System.Linq;

namespace SylaTor.HubSynchronization.WorkerService.Data.LiteDb
{
    public class UserLiteDBRepository : IRepository<User>
    {
        private readonly ILiteCollection<User> _user;
        private readonly LiteDatabase _liteDb;
        public UserLiteDBRepository(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _user = _liteDb.GetCollection<User>("User");
        }

        public IEnumerable<User> GetAll()
        {
            return _user.FindAll();
        }

        public User GetObject(string id)
        {
            return _user.Find(u => u.UserId == id).FirstOrDefault();
        }

        public void Insert(User item)
        {
            _user.Insert(item);
        }

        public void Update(User item)
        {
            // Replaces the stored user with the same UserId. If none is stored, nothing is
            // written, since the returned flag is ignored.
            _user.Update(item);
        }
    }
}
