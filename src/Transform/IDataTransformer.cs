/*
 * Contract for a one-way record mapping that gets the changed properties along with the source.
 */
using SylaTor.HubSynchronization.ScyllaDbModel;

namespace SylaTor.HubSynchronization.WorkerService.Transform
{
    public interface IDataTransformer<TSource, TDest>
    {
        TDest Transform(TSource source, List<ModifiedChanges> modifiedChanges);
    }
}
