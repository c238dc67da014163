/*
 * Disposable client for update downloads; HttpCompletionOption lets callers stream the response
 * body instead of buffering it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Rest.Clients.Update
{
    public interface IUpdateDownloadWebClient : IDisposable
    {
        Task<HttpResponseMessage> GetAsync(string url, HttpCompletionOption options, CancellationToken cToken);
    }
}
