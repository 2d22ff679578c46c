namespace SylaTor.HubSynchronization.WorkerService.Repositories
{
    public interface IRepository<T>
    {
        IEnumerable<T> GetAll();
        T GetObject(string id);
        void Insert(T item);
        // Not every store supports these two; a repository that does overrides them.
        void Update(T item) => throw new NotSupportedException();
        void Delete(T item) => throw new NotSupportedException();
    }
}
