using TorneTor.Utils;
using System;

namespace TorneTor.Resource;

public interface IEnvironmentResource
{
    /// <summary>
    /// Closes the application.
    /// This is more than just shutting down the executable's process.
    /// </summary>
    void Exit(int exitCode);

    /// <inheritdoc cref="Exit(int)"/>
    void Exit(ExitCode exitCode);

    /// <summary>
    /// Violently closes that application with a <see cref="ExitCode"/>.
    /// </summary>
    void Kill(ExitCode exitCode);

    /// <summary>
    /// Registers the application to be automatically
    /// started after ending it's own process.
    /// </summary>
    /// <returns>True if the application was registered.</returns>
    bool RegisterRestart(string commandLine);

    /// <inheritdoc cref="RegisterRestart(string)"/>
    /// <returns>True if the application was registered.</returns>
    bool RegisterRestart();

    /// <summary>
    /// Removes the application's registration to be restarted.
    /// </summary>
    void UnregisterRestart();

    /// <summary>
    /// Ends the process at once with a message and the exception that caused the failure.
    /// </summary>
    void FailFast(string message, Exception ex);
}
