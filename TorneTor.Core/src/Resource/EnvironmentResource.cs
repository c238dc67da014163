/*
 * Wraps ending the current process and Windows restart registration. Exit goes through
 * Environment.Exit with the code from an ExitCode or a plain integer. Kill calls Win32
 * TerminateProcess on the current process. FailFast ends at once with a message and exception. The
 * RegisterRestart methods log and return false when registration fails.
 */
using System;
using TorneTor.Utils;
using log4net;
using Vanara.PInvoke;

namespace TorneTor.Resource
{
    public class EnvironmentResource : IEnvironmentResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(EnvironmentResource));

        public void Exit(ExitCode exitCode)
        {
            Exit(exitCode.GetCode());
        }

        public void Exit(int exitCode)
        {
            Environment.Exit(exitCode);
        }

        public void Kill(ExitCode exitCode)
        {
            // On success the process ends here; the warning with the last Win32 error is logged
            // only when termination failed.
            if (!Kernel32.TerminateProcess(Kernel32.GetCurrentProcess(), (uint) exitCode.GetCode()))
            {
                _logger.Warn("Failed to kill client process: " + Win32Error.GetLastError());
            }
        }

        public void FailFast(string message, Exception ex)
        {
            Environment.FailFast(message, ex);
        }

        public bool RegisterRestart(string commandLine)
        {
            var hresult = Kernel32.RegisterApplicationRestart(commandLine, default(Kernel32.ApplicationRestartFlags));

            if (hresult.Failed)
            {
                _logger.Error($"Failed to register application for restart {hresult}");
                return false;
            }

            return true;
        }

        public bool RegisterRestart()
        {
            // Registers with an empty command line.
            return RegisterRestart(string.Empty);
        }

        public void UnregisterRestart()
        {
            Kernel32.UnregisterApplicationRestart();
        }
    }
}
