/*
 * Runs at most one fetch per key at a time and makes later callers for the same key wait for it
 * instead of starting a second one. FetchAsync registers a context per key in a concurrent
 * dictionary. The first caller runs the operation; the others go through
 * HandleWaitForOngoingFetch, which polls that context until it stops running. An entry leaves the
 * dictionary when its fetch ends, when CancelFetch or CancelAll removes it, or on Dispose, and
 * whichever path removes it disposes its operation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Utils.Fetcher;
using log4net;
using TorneTor.FileSystem.Fetch;
using Ninject.Syntax;

namespace TorneTor.Utils.Fetch;

public class ConcurrentFetcher< TOperation > where TOperation : IFetchOperation
{
    private record BackgroundFetchOperationContext( IFetchOperation BackgroundFetchOperation ) : IDisposable
    {
        /// <summary>
        /// Cleared in AwaitAsync's finally whether the fetch succeeded or threw; volatile so that
        /// polling threads see the change.
        /// </summary>
        private volatile bool       _isRunning = true;
        private volatile Exception? _operationException;

        public async Task AwaitRunningAsync( CancellationToken cToken )
        {
            // Polls every 100 ms instead of awaiting a task; a cancelled token ends the wait with
            // an OperationCanceledException from either the check or the delay.
            while( _isRunning )
            {
                cToken.ThrowIfCancellationRequested();
                await Task.Delay( 100, cToken );
            }

            if( _operationException != null )
            {
                throw _operationException;
            }
        }

        public async Task AwaitAsync( object? payload, CancellationToken cToken )
        {
            try
            {
                var task = BackgroundFetchOperation.FetchAsync( payload, cToken );

                if( !task.IsCompleted )
                {
                    await task;
                }

                // If the task had already faulted before the check, the await is skipped and its
                // AggregateException is thrown here, where the first catch unwraps it. An awaited
                // task throws the inner exception directly and lands in the second catch.
                if( task.Exception != null )
                {
                    throw task.Exception;
                }
            }
            catch( AggregateException ex ) when ( ex.InnerException != null )
            {
                // The catch runs before the finally, so the exception is stored before _isRunning
                // turns false, and a waiter leaving its loop always finds it.
                Interlocked.Exchange( ref _operationException, ex.InnerException );
                throw ex.InnerException;
            }
            catch( Exception ex )
            {
                Interlocked.Exchange( ref _operationException, ex );
                throw;
            }
            finally
            {
                _isRunning = false;
            }
        }

        public void Dispose()
        {
            BackgroundFetchOperation.Dispose();
        }
    }

    private readonly ConcurrentDictionary< string, BackgroundFetchOperationContext > _runningFetches = new();
    private readonly ILog                                                            _logger;
    private readonly IResolutionRoot                                                 _resolutionRoot;

    private bool _disposed = false;

    public bool IsBusy => _runningFetches.Count > 0;

    protected ConcurrentFetcher( IResolutionRoot resolutionRoot )
    {
        _resolutionRoot = resolutionRoot;
        _logger = LogManager.GetLogger( GetType() );
    }

    public virtual async Task< FetchResult > FetchAsync( string fetchKey, object? payload, CancellationToken cToken )
    {
        if( _disposed )
        {
            return FetchResult.FAILED;
        }

        var operation = _resolutionRoot.SafeGet< TOperation >();

        if( operation == null )
        {
            throw new InvalidOperationException( $"No background fetch of type '{typeof( TOperation ).Name}' found." );
        }

        var runningFetch = new BackgroundFetchOperationContext( operation );

        // TryAdd is the gate: only the caller that inserts the key runs the fetch, and a
        // concurrent caller with the same key gets false and waits on the existing context.
        if( !_runningFetches.TryAdd( fetchKey, runningFetch ) )
        {
            return await HandleWaitForOngoingFetch( fetchKey, cToken );
        }

        try
        {
            await runningFetch.AwaitAsync( payload, cToken );
        }
        finally
        {
            // The pair overload removes the entry only if the key still maps to a value equal to
            // this context. An entry already removed and disposed by CancelFetch, or replaced by a
            // later fetch for the same key, is therefore left alone.
            if( !_disposed && _runningFetches.TryRemove( new KeyValuePair< string, BackgroundFetchOperationContext >( fetchKey, runningFetch ) ) )
            {
                runningFetch.Dispose();
            }
        }

        return FetchResult.OK;
    }

    private async Task< FetchResult > HandleWaitForOngoingFetch( string fetchKey, CancellationToken cToken )
    {
        _logger.Warn( $"Ongoing fetch for key '{fetchKey}'. Awaiting..." );

        // The original fetch can finish and remove its key between TryAdd and this lookup; the
        // resource then counts as already requested.
        if( !_runningFetches.TryGetValue( fetchKey, out var context ) )
        {
            return FetchResult.ALREADY_REQUESTED;
        }

        try
        {
            await context.AwaitRunningAsync( cToken );

            _logger.Debug( $"Serving awaited resource for key '{fetchKey}'." );
            return FetchResult.ALREADY_REQUESTED;
        }
        catch( OperationCanceledException ) when ( cToken.IsCancellationRequested )
        {
            throw;
        }
        catch( OperationCanceledException )
        {
            // Without the caller's own cancellation, this exception is the one stored by the
            // original fetch, so the original was cancelled and the waiter reports FAILED. Other
            // failures of the original propagate unchanged.
            _logger.Debug( $"Ongoing fetch for key '{fetchKey}' has been cancelled by the original requester." );
            return FetchResult.FAILED;
        }
    }

    public virtual void CancelFetch( string key )
    {
        if( _disposed )
        {
            return;
        }

        if( !_runningFetches.ContainsKey( key ) )
        {
            _logger.Warn( $"Attempt to cancel fetch for key \"{key}\" but no fetch is running with that key." );
            return;
        }

        _logger.Debug( $"Canceling fetch for key \"{key}\"." );
        _runningFetches.TryRemove( key, out var operation );
        operation.Dispose();
    }

    public void CancelAll()
    {
        if( _disposed )
        {
            return;
        }

        foreach( var pair in _runningFetches )
        {
            pair.Value.Dispose();
        }

        _runningFetches.Clear();
    }

    public void Dispose()
    {
        // Set first so that in-flight fetches skip their cleanup, new FetchAsync calls return
        // FAILED, and CancelFetch and CancelAll do nothing.
        _disposed = true;

        foreach( var pair in _runningFetches )
        {
            pair.Value.Dispose();
        }

        _runningFetches.Clear();

        GC.SuppressFinalize( this );
    }
}
