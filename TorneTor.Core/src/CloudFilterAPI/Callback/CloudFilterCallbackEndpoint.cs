/*
 * Base classes for endpoints that each handle one Cloud Filter callback. Init stores the context,
 * creates a cancellation source (with a timeout when EndpointTimeoutSeconds is positive) and reads
 * the calling process info and the absolute path. HandleCFCallback then does the work, and Dispose
 * releases the source. Cancel may be called from another thread while the endpoint runs, and it
 * only signals the current source. The info variant runs an async operation and blocks on it using
 * the same token. It logs cancellation at debug level and reports any other exception.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Utils;
using Vanara.Extensions;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Callback
{
    /// <summary>
    /// Representation of every invokable callback endpoint using a dispose pattern.
    /// </summary>
    public abstract class CloudFilterCallbackEndpoint : ICloudFilterCallbackEndpoint
    {
        /// <summary>
        /// The logger is looked up from the runtime type on each access, so entries carry the
        /// concrete subclass name rather than this base class.
        /// </summary>
        protected log4net.ILog Logger => log4net.LogManager.GetLogger(GetType());

        protected volatile bool _disposed;

        protected CloudFilterEndpointContext Context { get; private set; }

        /// <summary>
        /// Overrides that return zero or less get a source with no timeout.
        /// </summary>
        protected virtual int EndpointTimeoutSeconds => 60;
        /// <summary>
        /// Falls back to CancellationToken.None before Init and after Dispose, because the source
        /// field is null then.
        /// </summary>
        protected CancellationToken Token => _cTokenSource?.Token ?? CancellationToken.None;
        protected CF_PROCESS_INFO ProcessInfo { get; private set; }

        protected string FullPath { get; private set; }

        private CancellationTokenSource _cTokenSource;

        public void Init(CloudFilterEndpointContext context)
        {
            Context = context;

            // Create CancellationTokenSource from the endpoint timeout, if one is set.
            _cTokenSource = EndpointTimeoutSeconds > 0
                ? new CancellationTokenSource(TimeSpan.FromSeconds(EndpointTimeoutSeconds))
                : new CancellationTokenSource();

            // Retrieve process and filepath infos.
            ProcessInfo = Context.CallbackInfo.ProcessInfo.Value.GetValueOrDefault();
            FullPath = Path.GetFullPath(Context.CallbackInfo.NormalizedPath.EnsureIsAbsolutePath());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public abstract void HandleCFCallback();

        /// <summary>
        /// Only the managed path does anything; a call with disposing false returns at once.
        /// Nulling the source after disposal makes Token fall back to None and makes Cancel a
        /// no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            _disposed = true;

            if (_cTokenSource == null)
                return;

            _cTokenSource.Dispose();
            _cTokenSource = null;
        }

        public void Cancel()
        {
            // Reading the field once into a local keeps the null check and the Cancel call on the
            // same instance, even if Dispose clears the field in between.
            var cSource = _cTokenSource;
            if (cSource == null)
                return;

            // A source that the timeout or an earlier Cancel already cancelled is left alone.
            if (cSource.IsCancellationRequested)
                return;

            cSource.Cancel();
        }

        /// <summary>
        /// Reads a CF_PROCESS_INFO structure from the native pointer and formats its image path,
        /// command line and process id for log messages.
        /// </summary>
        protected string ProcessInfoToString(nint procInfo)
        {
            var procInfoStruct = procInfo.ToStructure<CF_PROCESS_INFO>();
            return $"\"{procInfoStruct.ImagePath}\"(\"{procInfoStruct.CommandLine}\") ProcID: {procInfoStruct.ProcessId}";
        }
    }

    /// <summary>
    /// Representation wrapper for callback endpoints which do not cancel file transfers and only invokes information.
    /// </summary>
    public abstract class CloudFilterInfoCallbackEndpoint : CloudFilterCallbackEndpoint
    {
        protected abstract Task InvokeEndpointAsync(CancellationToken cToken);

        protected virtual bool ShouldInvokeEndpoint()
        {
            return true;
        }

        public override void HandleCFCallback()
        {
            // Invoke endpoint if conditions maintain. Wait for either operation to end or cancellation occurring.
            try
            {
                // Wait(Token) throws OperationCanceledException when the token fires, including on
                // timeout, even if the task is still running. A faulted task makes Wait throw an
                // AggregateException, which goes to the general handler below.
                if (ShouldInvokeEndpoint())
                    InvokeEndpointAsync(Token).Wait(Token);
            }
            catch (OperationCanceledException)
            {
                Logger.Debug($"CF info callback execution of {Context.CallbackType} has been canceled.");
            }
            catch (Exception e)
            {
                Logger.Error($"Exception in CF info callback", e);
                BackgroundThreadExceptionHandler.Throws(e);
            }
        }
    }
}
