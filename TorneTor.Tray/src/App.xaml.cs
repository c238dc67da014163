/*
 * Starts the tray program: OnStartup builds a Ninject kernel, resolves AppCore, subscribes the
 * WPF, AppDomain and TaskScheduler events, then awaits AppCore's start with the command-line
 * arguments. Each event handler does no work of its own; it wraps or unpacks its event data and
 * forwards it to the one AppCore instance. The order inside OnStartup matters, because every
 * handler dereferences _appCore.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TorneTor.CloudFileSystem;
using TorneTor.FileSystem;
using TorneTor.Persistence;
using TorneTor.Resource;
using TorneTor.Rest.Clients;
using TorneTor.Service;
using TorneTor.Tray.Utils;
using TorneTor.Tray.Windows;
using TorneTor.Utils;
using Ninject;

namespace TorneTor.Tray
{
    /// <summary>
    /// The tray program's start: builds the kernel from the tray's and the engine's modules, hands
    /// the application events to AppCore and lets AppCore run the start.
    /// </summary>
    public partial class App : Application, IApplication
    {
        /// <summary>
        /// Null until OnStartup resolves it from the kernel.
        /// </summary>
        private AppCore _appCore;

        /// <summary>
        /// The ExitCode value becomes the integer process exit code through
        /// Application.Shutdown(int).
        /// </summary>
        public void Shutdown(ExitCode exitCode) => Shutdown((int)exitCode);

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            IKernel kernel = new StandardKernel(
                new AppModule(),
                new UIModule(),
                new UIUtilsModule(),
                new CoreModule(),
                new ServiceModule(),
                new ResourceModule(),
                new NotificationModule(),
                new FileSystemModule(),
                new RestClientModule(),
                new PersistenceModule(),
                new CloudFileSystemModule());

            // Resolved before any handler is subscribed, so no handler can run while _appCore is
            // still null.
            _appCore = kernel.Get<AppCore>();

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            SessionEnding += OnSessionEnding;
            Exit += OnExit;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // Awaited only after all handlers are attached, so an exception during startup already
            // reaches AppCore.
            await _appCore.StartupAsync(this, e.Args);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _appCore.HandleDispatcherException(new DispatcherUnhandledExceptionArgs(e));
        }

        private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            _appCore.OnSessionEnding(new SessionEndingEventArgs(e));
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            _appCore.OnApplicationExit(e.ApplicationExitCode);
        }

        /// <summary>
        /// An exception no thread caught is fatal when the runtime is about to end the process.
        /// </summary>
        private async void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // IsTerminating is passed through, so AppCore can tell a fatal exception from one the
            // process survives.
            await _appCore.HandleUnexpectedExceptionAsync((Exception)e.ExceptionObject, e.IsTerminating);
        }

        private async void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // An unobserved task exception is never reported as terminating.
            await _appCore.HandleUnexpectedExceptionAsync(e.Exception, false);
        }
    }
}
