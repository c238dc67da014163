/*
 * Runs a WPF Dispatcher message loop on the background service's worker thread and lets other
 * threads marshal work onto it. The first DoWorkAsync call captures that thread's dispatcher and
 * blocks in Dispatcher.Run until DoStopAsync sets the shutdown flag and calls InvokeShutdown;
 * after that, reruns return at once. Dispatch and both DispatchAsync overloads run the action
 * inline when no dispatcher has been captured yet or the caller is already on the dispatcher
 * thread, and otherwise queue it at Normal priority.
 */
using System.Windows.Threading;

using log4net;

using TorneTor.Resource.ErrorHandling;


namespace TorneTor.Service {
    public class DispatchingService : PollingBackgroundService, IDispatchingService {
        private readonly ILog _logger;
        private Dispatcher? _dispatcher;
        private bool _dispatcherShutdown;

        /// <summary>
        /// False before DoWorkAsync first runs, so calls made before then execute on the caller's
        /// thread.
        /// </summary>
        private bool NeedsDispatching => _dispatcher != null && Environment.CurrentManagedThreadId != _dispatcher.Thread.ManagedThreadId;


        protected DispatchingService(IUncaughtExceptionResource uncaughtExceptionResource) : base(uncaughtExceptionResource, TimeSpan.MaxValue) {
            _logger = LogManager.GetLogger(GetType());
            LogPerformance = false;
        }


        protected override Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken) {
            if (_dispatcherShutdown)
                return Task.FromResult(BackgroundServiceContext.Default);

            _dispatcher ??= Dispatcher.CurrentDispatcher;

            _logger.Debug($"Running dispatcher queue from {Environment.CurrentManagedThreadId}");

            try {
                Dispatcher.Run();
            }
            catch {
                // Exceptions from the loop are dropped only once shutdown has begun; before that
                // they propagate to the base service.
                if (_dispatcherShutdown == false)
                    throw;
            }

            return Task.FromResult(BackgroundServiceContext.ImmediateRerun);
        }


        protected override Task DoStopAsync(CancellationToken cToken) {
            _logger.Debug($"Shutting down dispatcher loop from thread  {Environment.CurrentManagedThreadId}");
            _dispatcherShutdown = true;
            // Requires DoWorkAsync to have captured the dispatcher first.
            _dispatcher!.InvokeShutdown();

            return base.DoStopAsync(cToken);
        }


        public void Dispatch(Action action) {
            if (NeedsDispatching) {
                _dispatcher!.Invoke(action, DispatcherPriority.Normal);
                return;
            }

            action.Invoke();
        }


        public async Task DispatchAsync(Func<CancellationToken, Task> action, CancellationToken cToken) {
            if (NeedsDispatching) {
                // The outer await yields the Task the action returned on the dispatcher thread,
                // and the inner await waits for that Task to finish.
                await await _dispatcher!.InvokeAsync(() => action.Invoke(cToken), DispatcherPriority.Normal, cToken);
                return;
            }

            await action.Invoke(cToken);
        }


        public async Task<T> DispatchAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cToken) {
            return NeedsDispatching ?
                await await _dispatcher!.InvokeAsync(() => action.Invoke(cToken), DispatcherPriority.Normal, cToken) :
                await action.Invoke(cToken);
        }
    }
}
