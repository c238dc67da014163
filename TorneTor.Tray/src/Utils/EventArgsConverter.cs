/*
 * Turns three WPF event-argument types into their interface wrappers. Handlers can then work with
 * the interfaces instead of the WPF classes.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorneTor.Tray.Utils
{
    /// <summary>
    /// Each call wraps the given arguments rather than copying them. Setting Handled or Cancel on
    /// the result therefore changes the original arguments.
    /// </summary>
    public class EventArgsConverter : IEventArgsConverter
    {
        public ISessionEndingEventArgs Convert(SessionEndingCancelEventArgs args)
        {
            return new SessionEndingEventArgs(args);
        }

        public IKeyDownEventArgs Convert(KeyEventArgs args)
        {
            return new KeyDownEventArgs(args);
        }

        public IDispatcherUnhandledExceptionArgs Convert(DispatcherUnhandledExceptionEventArgs args)
        {
            return new DispatcherUnhandledExceptionArgs(args);
        }
    }
}
