/*
 * Declares an asynchronous store of hidden locations, keyed by backend id strings, which extends
 * IUserSQLitePersistence. Entries are added as whole HiddenLocationEntry objects but removed by
 * id, either one by one or together with their descendants, and stored paths can be changed in
 * place. Every call takes a CancellationToken.
 */
using TorneTor.Persistence.LocationVisibility;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace TorneTor.Persistence.LocationVisibility
{
	public interface IHiddenLocationPersistence : IUserSQLitePersistence
    {
        Task<bool> IsLocationHiddenAsync(string locationBackendId, CancellationToken cToken);
        /// <summary>
        /// Answers for a whole batch of ids in one call, where IsLocationHiddenAsync takes a single
        /// id; the result is a sequence of id strings.
        /// </summary>
        Task<IEnumerable<string>> GetHiddenLocationIdsAmongAsync(IEnumerable<string> locationBackendIds, CancellationToken cToken);
        Task<IEnumerable<HiddenLocationEntry>> GetAllAsync(CancellationToken cToken);
        Task RemoveHiddenAsync(IEnumerable<string> locationBackendIds, CancellationToken cToken);
        /// <summary>
        /// Takes one parent id, while RemoveDescendantsAsync below takes several and its name
        /// leaves out the parent itself.
        /// </summary>
        Task RemoveWithDescendantsAsync(string parentBackendId, CancellationToken cToken);
        /// <summary>
        /// Returns IReadOnlyList rather than IEnumerable, so callers get Count and indexing without
        /// enumerating again. It accepts several parents, while GetDescendantsAndSelfAsync takes
        /// one.
        /// </summary>
        Task<IReadOnlyList<HiddenLocationEntry>> GetDescendantsAsync(IEnumerable<string> parentBackendIds, CancellationToken cToken);
        Task<IEnumerable<HiddenLocationEntry>> GetDescendantsAndSelfAsync(string parentBackendId, CancellationToken cToken);
        Task RemoveDescendantsAsync(IEnumerable<string> parentBackendIds, CancellationToken cToken);
        /// <summary>
        /// Takes full HiddenLocationEntry objects, whereas every removal method here takes only
        /// backend id strings.
        /// </summary>
        Task AddHiddenAsync(IEnumerable<HiddenLocationEntry> locations, CancellationToken cToken);
        Task UpdatePathAsync(string backendId, string path, CancellationToken cToken);
    }
}
