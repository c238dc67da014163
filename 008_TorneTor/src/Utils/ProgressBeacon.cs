using System;
using System.Threading;
using System.Windows.Threading;

namespace TorneTor.Utils
{
    /// <summary>
    /// Handed out by a progress window: long-running work reports its progress through it, watches
    /// its token for the user's cancel, and closes the window by disposing it. With a dispatcher,
    /// the window's callbacks run on the dispatcher's thread. As an <see cref="IProgress{T}"/> it
    /// reports a progress value without changing the message.
    /// </summary>
    public sealed class ProgressBeacon : IProgress<double>, IDisposable
    {
        private readonly Action<string, double, bool?> _reportProgress;
        private readonly Action _close;
        private readonly Dispatcher _dispatcher;
        private bool _disposed;

        public CancellationToken Token { get; }

        public ProgressBeacon(CancellationToken token, Action<string, double, bool?> reportProgress, Action close, Dispatcher dispatcher = null)
        {
            Token = token;
            _reportProgress = reportProgress;
            _close = close;
            _dispatcher = dispatcher;
        }

        public void ReportProgress(string message, double progress, bool? canBeCanceled = null)
        {
            Invoke(() => _reportProgress(message, progress, canBeCanceled));
        }

        public void Report(double value)
        {
            ReportProgress(null, value);
        }

        /// <summary>
        /// A negative progress shows the window's progress as unknown.
        /// </summary>
        public void Indeterminate(string message = null, bool? canBeCanceled = null)
        {
            ReportProgress(message, -1, canBeCanceled);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Invoke(_close);
        }

        private void Invoke(Action action)
        {
            if (_dispatcher == null)
            {
                action();
            }
            else
            {
                _dispatcher.Invoke(action);
            }
        }
    }
}
