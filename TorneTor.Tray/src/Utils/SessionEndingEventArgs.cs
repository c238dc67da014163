/*
 * Wraps WPF session-ending arguments, passing reads and writes of Cancel straight through.
 */
using System;
using System.Windows;

namespace TorneTor.Tray.Utils
{
    internal class SessionEndingEventArgs(SessionEndingCancelEventArgs args) : ISessionEndingEventArgs
    {
        private readonly SessionEndingCancelEventArgs _sessionEndingArgs = args ?? throw new ArgumentNullException(nameof(args));

        public bool Cancel
        {
            get => _sessionEndingArgs.Cancel;
            // Setting this to true marks the wrapped WPF event as cancelled.
            set => _sessionEndingArgs.Cancel = value;
        }

        public ReasonSessionEnding ReasonSessionEnding => _sessionEndingArgs.ReasonSessionEnding;
    }
}
