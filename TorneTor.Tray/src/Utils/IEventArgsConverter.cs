/*
 * Converts WPF session-ending, key and unhandled-exception event arguments into the matching
 * interfaces, so the rest of the code works on those interfaces.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorneTor.Tray.Utils
{
    public interface IEventArgsConverter
    {
        ISessionEndingEventArgs Convert(SessionEndingCancelEventArgs args);

        IKeyDownEventArgs Convert(KeyEventArgs args);

        IDispatcherUnhandledExceptionArgs Convert(DispatcherUnhandledExceptionEventArgs args);
    }
}
