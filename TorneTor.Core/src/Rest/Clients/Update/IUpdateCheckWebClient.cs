/*
 * Minimal disposable HTTP client for update checks, with shared default headers and a cancellable
 * string GET.
 */
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Rest.Clients.Update
{
    public interface IUpdateCheckWebClient : IDisposable
    {
        HttpRequestHeaders DefaultRequestHeaders { get; }

        Task<string> GetStringAsync(string requestUri, CancellationToken cToken);
    }
}
