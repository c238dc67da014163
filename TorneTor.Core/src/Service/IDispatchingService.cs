/*
 * Background service that dispatches actions: Dispatch takes a plain action, and DispatchAsync
 * awaits a function that takes a token, with or without a result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service
{

    public interface IDispatchingService : IBackgroundService
    {
        void Dispatch(Action action);

        Task DispatchAsync(Func<CancellationToken, Task> action, CancellationToken cToken);

        Task<T> DispatchAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cToken);
    }
}
