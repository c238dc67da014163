using System;
using System.Threading;
using System.Windows.Threading;

namespace TorneTor.Utils
{
    /// <summary>
    /// The handle of a progress window shown through Notifications.ShowProgressWindow: a long job
    /// reports its progress to the window through it, reads the window's cancel request from
    /// <see cref="Token"/> and closes the window by disposing it. With a dispatcher, the window's
    /// callbacks run on that dispatcher's thread.
    /// </summary>
    public sealed class ProgressBeacon : IProgress<double>, IDisposable
    {
        /// <summary>
        /// Progress below zero shows an indeterminate bar.
        /// </summary>
        private const double INDETERMINATE = -1;

        private readonly Action<string?, double, bool?> _reportProgress;
        private readonly Action _close;
        private readonly Dispatcher? _dispatcher;

        public ProgressBeacon(CancellationToken token, Action<string?, double, bool?> reportProgress, Action close, Dispatcher? dispatcher)
        {
            Token = token;
            _reportProgress = reportProgress;
            _close = close;
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Cancelled when the user cancels the window.
        /// </summary>
        public CancellationToken Token { get; }

        /// <summary>
        /// Keeps the message and the cancel setting shown.
        /// </summary>
        public void ReportProgress(double progress)
        {
            this.Invoke(() => _reportProgress(null, progress, null));
        }

        void IProgress<double>.Report(double value)
        {
            this.ReportProgress(value);
        }

        public void ReportProgress(string? message, double progress, bool canBeCanceled)
        {
            this.Invoke(() => _reportProgress(message, progress, canBeCanceled));
        }

        /// <summary>
        /// A null message keeps the one shown; the flag is passed to the window as whether it
        /// can be cancelled.
        /// </summary>
        public void Indeterminate(string? message = null, bool noNotify = false)
        {
            this.Invoke(() => _reportProgress(message, INDETERMINATE, noNotify));
        }

        public void Dispose()
        {
            this.Invoke(_close);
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
