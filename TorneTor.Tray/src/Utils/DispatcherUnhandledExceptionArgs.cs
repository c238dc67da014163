/*
 * Wraps WPF's dispatcher unhandled-exception arguments behind an interface. Reads and writes pass
 * straight through to the wrapped object.
 */
using System;
using System.Windows.Threading;

namespace TorneTor.Tray.Utils
{
    internal class DispatcherUnhandledExceptionArgs(DispatcherUnhandledExceptionEventArgs args) : IDispatcherUnhandledExceptionArgs
    {
        /// <summary>
        /// A null argument fails when the wrapper is constructed, not later on first use.
        /// </summary>
        private readonly DispatcherUnhandledExceptionEventArgs _dispatcherUnhandledExceptionArgs = args ?? throw new ArgumentNullException(nameof(args));

        public bool Handled
        {
            get => _dispatcherUnhandledExceptionArgs.Handled;
            // Writes to the wrapped arguments, so WPF itself sees the exception as handled.
            set => _dispatcherUnhandledExceptionArgs.Handled = value;
        }

        public Exception Exception => _dispatcherUnhandledExceptionArgs.Exception;
    }
}
