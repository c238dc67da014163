using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using TorneTor.Utils;
using Ninject.Syntax;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Callback
{
    /// <summary>
    ///     Class to represent one of the various callbacks the Cloud Filter API invokes.
    /// </summary>
    /// <remarks>
    ///     Registration Registers an invokable method that will be used by the CF API.
    ///     HandleCFCallback is the handler method the CF API will invoke. This method will create and invoke the registered
    ///     endpoints with information provided as callback method parameters.
    /// </remarks>
    /// <typeparam name="TCallbackEndpoint">ICloudFilterCallback impls</typeparam>
    internal class CloudFilterCallback<TCallbackEndpoint> : ICloudFilterCallback
        where TCallbackEndpoint : ICloudFilterCallbackEndpoint
    {
        /// <summary>
        /// Upper bound Dispose waits for in-flight callbacks before giving up and leaving state
        /// uncleared.
        /// </summary>
        private const int TIMEOUT_WAIT_FOR_CF_EXIT_MILLIS = 5000;
        private readonly CF_CALLBACK_TYPE _cfCallbackType;
        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(CloudFilterCallback<TCallbackEndpoint>));

        /// <summary>
        /// Keyed by hash code, so two live endpoints with the same hash keep only the first; the
        /// second will not be cancelled by Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<int, TCallbackEndpoint> _activeEndpoints = new();

        // Reader lock admits concurrent in-flight CF callbacks.
        // Writer lock blocks Dispose until every reader exits, so in-flight callbacks finish before the state is cleared.
        private readonly ReaderWriterLockSlim _callbackDisposalLock = new();

        public CF_CALLBACK_REGISTRATION Registration =>
            new()
            {
                Type = _cfCallbackType,
                Callback = HandleCFCallback
            };

        private IResolutionRoot? _resolutionRoot;
        private string? _syncRootPath;
        private volatile bool _disposed;

        public CloudFilterCallback(CF_CALLBACK_TYPE cfCallbackType)
        {
            _cfCallbackType = cfCallbackType;
        }

        public void Load(IResolutionRoot? resolutionRoot, string? syncRootPath)
        {
            _resolutionRoot = resolutionRoot;
            _syncRootPath = syncRootPath;
        }

        /// <summary>
        /// Callbacks arriving after disposal started are dropped; the check happens before the read
        /// lock, which is itself disposed later.
        /// </summary>
        private void HandleCFCallback(in CF_CALLBACK_INFO callbackInfo, in CF_CALLBACK_PARAMETERS callbackParams)
        {
            if (_disposed)
                return;

            try
            {
                _callbackDisposalLock.EnterReadLock();
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            try
            {
                DoHandleCFCallback(callbackInfo, callbackParams);
            }
            catch (Exception e)
            {
                _logger.Error($"Error invoking CF callback of type '{typeof(TCallbackEndpoint).Name}'", e);
                // Exceptions are logged and then handed to the background-thread handler instead
                // of escaping into the native CF callback.
                BackgroundThreadExceptionHandler.Throws(e);
            }
            finally
            {
                _callbackDisposalLock.ExitReadLock();
            }
        }

        private void DoHandleCFCallback(CF_CALLBACK_INFO callbackInfo, CF_CALLBACK_PARAMETERS callbackParams)
        {
            try
            {
                // A new endpoint is resolved per callback, so concurrent callbacks never share
                // endpoint state.
                TCallbackEndpoint callbackEndpoint = _resolutionRoot.SafeGet<TCallbackEndpoint>();

                int callbackEndpointHash = callbackEndpoint.GetHashCode();
                _activeEndpoints.TryAdd(callbackEndpointHash, callbackEndpoint);


                try
                {
                    callbackEndpoint.Init(new CloudFilterEndpointContext(_syncRootPath!, _cfCallbackType,
                        in callbackInfo, in callbackParams));
                    callbackEndpoint.HandleCFCallback();
                }
                finally
                {
                    // The endpoint is always disposed and unregistered, even when Init or the
                    // handler throws.
                    callbackEndpoint.Dispose();
                    _activeEndpoints.TryRemove(callbackEndpointHash, out _);
                }
            }
            catch (ArgumentNullException e) when (e.ParamName == "resolutionRoot")
            {
                _logger.Debug(
                    "Failed to invoke cf callback because the ninject kernel was likely disposed",
                    e);
            }
        }

        /// <summary>
        /// Cancels live endpoints first so readers drain quickly, then takes the write lock to
        /// clear state.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;

            foreach (var (_, endpoint) in _activeEndpoints)
                endpoint.Cancel();

            // Cancel() doesn't abort Ninject Get<T>() or other sync resolution in the endpoint's Init/HandleCFCallback calls.
            if (!_callbackDisposalLock.TryEnterWriteLock(TIMEOUT_WAIT_FOR_CF_EXIT_MILLIS))
            {
                _logger.Warn(
                    $"Timed out waiting for in-flight CF callback '{typeof(TCallbackEndpoint).Name}' to drain during disposal.");
                // On timeout the state and the lock are deliberately left intact, because
                // callbacks still hold read locks.
                return;
            }

            try
            {
                _activeEndpoints.Clear();
                _resolutionRoot = null;
                _syncRootPath = null;
            }
            finally
            {
                _callbackDisposalLock.ExitWriteLock();
                _callbackDisposalLock.Dispose();
            }
        }
    }

    /// <summary>
    ///     A general context to hold the type of callback which was registered and the information provided by the Cloud
    ///     Filter API callback.
    /// </summary>
    public class CloudFilterEndpointContext
    {
        public string SyncRootPath { get; }

        public CF_CALLBACK_TYPE CallbackType { get; }

        public CF_CALLBACK_INFO CallbackInfo { get; }
        public CF_CALLBACK_PARAMETERS CallbackParams { get; }

        public CloudFilterEndpointContext(string syncRootPath, CF_CALLBACK_TYPE callbackType, in CF_CALLBACK_INFO cbInfo,
            in CF_CALLBACK_PARAMETERS cbParams)
        {
            SyncRootPath = syncRootPath;
            CallbackType = callbackType;
            CallbackInfo = cbInfo;
            CallbackParams = cbParams;
        }
    }
}
