/*
 * Abstraction over the application object: shutdown mode and calls, the dispatcher with its
 * unhandled exception event, resources and the main window.
 */
using TorneTor.Utils;
using System.Windows;
using System.Windows.Threading;

namespace TorneTor.Tray
{
    public interface IApplication
    {
        ShutdownMode ShutdownMode { get; set; }

        event DispatcherUnhandledExceptionEventHandler DispatcherUnhandledException;
        Dispatcher Dispatcher { get; }

        void Shutdown();
        void Shutdown(ExitCode exitCode);

        ResourceDictionary Resources { get; }

        Window MainWindow { get; set; }
    }
}
