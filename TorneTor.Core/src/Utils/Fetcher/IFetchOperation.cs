/*
 * Disposable fetch operation that takes untyped fetch data and exposes its own cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Utils.Fetcher
{
    public interface IFetchOperation : IDisposable
    {
        Task FetchAsync(object fetchData, CancellationToken cToken);

        CancellationToken CancellationToken { get; }
    }
}
