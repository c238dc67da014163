using System.CommandLine;

namespace TorneTor.Utility;

/// <summary>
/// All utilities that are supposed to be callable from the CLI need to implement this interface.
/// </summary>
public interface IUtilityCommand
{
    /// <summary>
    /// Called each time the root command is built and should return a fully configured Command,
    /// including its subcommands and action.
    /// </summary>
    Command CreateCommand();
}
