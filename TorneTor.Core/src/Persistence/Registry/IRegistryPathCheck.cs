/*
 * Declares two asynchronous path checks that return bool. IRegistryPersistence inherits them, so
 * any registry persistence can be passed where only this check is needed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence.Registry
{
    public interface IRegistryPathCheck
    {
        Task<bool> HasPathAsync(string path, CancellationToken cToken);
        Task<bool> HasDifferentEntryWithPathAsync(string id, string path, CancellationToken cToken);
    }
}
