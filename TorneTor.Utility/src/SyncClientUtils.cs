/*
 * Assembles the administrator CLI from the injected utility commands and runs it. RunAsync builds
 * a fresh root command, parses the arguments and invokes the result with standard output and error
 * routed through Log4NetWriter. Help text, parse errors and command output therefore become log
 * entries, and the returned int is the exit code from the invocation.
 */
using System.CommandLine;
using TorneTor.Utility.Util;
using log4net;

namespace TorneTor.Utility;

public class SyncClientUtils
{
    private readonly IUtilityCommand[] _registeredCommands;

    private readonly ILog _logger = LogManager.GetLogger(typeof(SyncClientUtils));

    public SyncClientUtils(
        PrintEncryptedStringCommand encryptedCommand,
        UnregisterProviderCommand unregisterProviderCommand)
    {
        // The order of this array is the order in which the subcommands are added to the root
        // command.
        _registeredCommands = [encryptedCommand, unregisterProviderCommand];
    }

    public Task<int> RunAsync(string[] args, CancellationToken cToken)
    {
        var rootCommand = BuildRootCommand();
        ParseResult result = rootCommand.Parse(args);

        // Errors go to an error-level writer and normal output to an info-level writer, both
        // backed by this class's logger.
        var invocationConfiguration = new InvocationConfiguration {
            Error = new Log4NetWriter(_logger, isError: true),
            Output = new Log4NetWriter(_logger, isError: false)
        };

        return result.InvokeAsync(invocationConfiguration, cToken);
    }

    private RootCommand BuildRootCommand()
    {
        var rootCommand = new RootCommand("Sync client utility for administrators.");

        foreach (var registeredCommand in _registeredCommands)
        {
            rootCommand.Add(registeredCommand.CreateCommand());
        }

        return rootCommand;
    }
}
