/*
 * Builds the "pprint" command, which takes one string and an optional protection scope, protects
 * the string through the injected data-protection helper and writes the result to the log at info
 * level. CreateCommand registers the option and argument, and the command's action reads both from
 * the parse result and hands them to ExecuteAsync.
 */
using TorneTor.Utils;
using log4net;
using System.CommandLine;
using System.Security.Cryptography;

namespace TorneTor.Utility;

public class PrintEncryptedStringCommand : IUtilityCommand
{
    private readonly IDataProtectionUtils _dataProtectionUtils;
    private readonly ILog _logger = LogManager.GetLogger(typeof(PrintEncryptedStringCommand));

    public PrintEncryptedStringCommand(IDataProtectionUtils dataProtectionUtils)
    {
        _dataProtectionUtils = dataProtectionUtils;
    }
    public Command CreateCommand()
    {
        var command = new Command("pprint", "Encrypts the provided string using Windows DPAPI, encodes it as a Base64 string and prints it. \r\n" +
                                            "The string can be used to provide e.g. registry values that require encrypted strings.");

        // When --scope is omitted the factory supplies CurrentUser, so the data is bound to the
        // running user unless machine scope is requested.
        var scopeOption = new Option<DataProtectionScope>("--scope", "-s")
        {
            Description = "The encryption scope to use. \r\nUser scope encrypts the data for the current user, machine scope encrypts the data for all users on the machine.",
            DefaultValueFactory = _ => DataProtectionScope.CurrentUser
        };
        command.Add(scopeOption);

        // Arity 1..1 makes a missing value or a second value a parse error before the action runs.
        var argument = new Argument<string>("ValueToEncrypt")
        {
            Arity = new ArgumentArity(1, 1),
            HelpName = "ValueToEncrypt",
            Description = "The string value to encrypt and print."
        };
        command.Add(argument);

        command.SetAction((parseResult, cToken) =>
        {
            var scope = parseResult.GetValue(scopeOption);
            var valueToEncrypt = parseResult.GetValue(argument);

            return ExecuteAsync(scope, valueToEncrypt, cToken);
        });

        return command;
    }

    public Task ExecuteAsync(DataProtectionScope scope, string valueToEncrypt, CancellationToken cToken)
    {
        // The protected text is only logged, so it reaches the user through whatever appenders the
        // log4net configuration sets up.
        _logger.Info(_dataProtectionUtils.Protect(valueToEncrypt, scope));

        // All work is synchronous; the completed task only satisfies the async action signature.
        return Task.CompletedTask;
    }
}
