/*
 * Builds the "unregister" command group with two subcommands. "provider" forms a sync root id from
 * the provider name, the account name and a user SID, then removes that registration through the
 * cloud file system's WinRT call. "syncroot" removes a registration by directory path through the
 * Win32 call and can then delete the directory. Each Create method sets up options, validators and
 * defaults, and its action passes the parsed values to the matching Execute method. Problems found
 * before the file system is called are logged as warnings, and the command then returns without
 * error.
 */
using System.CommandLine;
using TorneTor.CloudFileSystem;
using TorneTor.FileSystem.Util;
using TorneTor.Utility.Resource;
using TorneTor.Utility.Util;
using log4net;

namespace TorneTor.Utility;

public class UnregisterProviderCommand : IUtilityCommand
{
    private readonly ITorneTorCloudFileSystem _cloudFileSystem;

    private readonly IWindowsIdentityResource _windowsIdentityResource;

    private readonly IFileUtils _fileUtils;

    private readonly ILog _logger = LogManager.GetLogger(typeof(UnregisterProviderCommand));

    public UnregisterProviderCommand(ITorneTorCloudFileSystem cloudFileSystem, IWindowsIdentityResource windowsIdentityResource, IFileUtils fileUtils)
    {
        _cloudFileSystem = cloudFileSystem;
        _windowsIdentityResource = windowsIdentityResource;
        _fileUtils = fileUtils;
    }

    public Command CreateCommand()
    {
        // The group itself has no action; only its two children do work.
        var cmd = new Command("unregister", "Commands to unregister a sync root from the windows shell.");

        cmd.Add(CreateUnregisterProviderCommand());
        cmd.Add(CreateUnregisterSyncRootCommand());

        return cmd;
    }

    private Command CreateUnregisterProviderCommand()
    {
        var command = new Command("provider", 
            "Unregisters a sync root from the shell using the provided provider name and account name.");

        // Required makes a missing option a parse error, and the validator trims the value, so ""
        // or "   " is rejected too.
        var providerNameOption = new Option<string>(
            "--providerName", "-p")
        {
            Required = true,
            Validators =
            {
                Validators.NonEmptyStringValidator("The --providerName option requires a non-empty value."),
            },
            Description = "The name of the sync provider for which to unregister the sync root."
        };
        command.Add(providerNameOption);

        // "Default" is used when the option is omitted; an explicit empty or whitespace value is
        // still rejected by the validator.
        var accountNameOption = new Option<string>(
            "--accountName", "-a")
        {
            DefaultValueFactory = _ => "Default",
            Validators =
            {
                Validators.NonEmptyStringValidator("The --accountName option requires a non-empty value."),
            },
            Description = "The account name for which to unregister the sync root."
        };
        command.Add(accountNameOption);

        // A null default defers the choice to execution time, where the current user's SID is
        // looked up; the validator adds no error for null.
        var userSIDOption = new Option<string?>(
            "--userSID", "-u")
        {
            DefaultValueFactory = _ => null,
            Validators =
            {
                Validators.NonEmptyStringValidator("The --userSID option requires a non-empty value."),
            },
            Description = "The user SID for which to unregister the sync root.\r\n" +
                          "If not provided, the SID of the user executing the utility will be used.",
        };
        command.Add(userSIDOption);

        command.SetAction((parseResult, cToken) =>
        {
            var providerName = parseResult.GetValue(providerNameOption);
            var accountName = parseResult.GetValue(accountNameOption);
            var userSID = parseResult.GetValue(userSIDOption);

            // The ! only silences nullable warnings: providerName is required and accountName has
            // a default.
            return ExecuteUnregisterProviderAsync(providerName!, accountName!, userSID, cToken);
        });

        return command;
    }

    private Command CreateUnregisterSyncRootCommand()
    {
        var command = new Command("syncroot", 
            "Unregisters a sync root from the shell using the provided path.");

        // The alias -p is also used by the provider subcommand; the two do not clash because each
        // subcommand parses its own options.
        var syncRootPathOption = new Option<string>("--syncRootPath", "-p")
        {
            Required = true,
            Validators =
            {
                Validators.NonEmptyStringValidator("The --syncRootPath option requires a non-empty value."),
            },
            Description = "The path of the sync root for which to unregister the provider."
        };
        command.Add(syncRootPathOption);

        // --delete is a flag that is false unless given.
        var deleteOption = new Option<bool>("--delete")
        {
            Required = false,
            DefaultValueFactory = _ => false,
            Description = "Delete the sync root after it was successfully unregistered from the shell."
        };
        command.Add(deleteOption);

        command.SetAction((parseResult, cToken) =>
        {
            var syncRootPath = parseResult.GetValue(syncRootPathOption);
            var deleteSyncRoot = parseResult.GetValue(deleteOption);
            // The ! only silences nullable warnings, because syncRootPath is required.
            return ExecuteUnregisterSyncRootAsync(syncRootPath!, deleteSyncRoot, cToken);
        });

        return command;
    }

    private async Task ExecuteUnregisterProviderAsync(string providerName, string accountName,
        string? userSID, CancellationToken cToken)
    {
        // An explicit --userSID wins. Otherwise the running user's SID is used, so "-p Acme" with
        // no -u targets the caller's own registration.
        var userSIDToUse = userSID ?? _windowsIdentityResource.GetCurrentUserSID();
        // Without a SID no id can be formed, so nothing is unregistered and the command still ends
        // normally.
        if (userSIDToUse == null)
        {
            _logger.Warn("Failed to get user SID of current user. Please provide a user SID explicitly using the --userSID option.");
            return;
        }

        var syncRootId = GetSyncRootId(providerName, accountName, userSIDToUse);

        // The token from the invocation is forwarded so the unregistration call can observe
        // cancellation.
        await _cloudFileSystem.UnregisterSyncRootViaWinRTAsync(syncRootId, cToken);
    }

    private async Task ExecuteUnregisterSyncRootAsync(string syncRootPath, bool deleteSyncRoot, CancellationToken cToken)
    {
        // A missing directory stops here with a warning, before any unregistration is attempted.
        if (!_fileUtils.DirectoryExists(syncRootPath))
        {
            _logger.Warn($"Directory not found: \"{syncRootPath}\"");
            return;
        }

        // Unregister sync root from the shell
        var success = await _cloudFileSystem.UnregisterSyncRootViaWin32ByPathAsync(syncRootPath, cToken);

        // If sync root was unregistered and delete option is chosen, delete the sync root directory
        if (!success || !deleteSyncRoot)
        {
            return;
        }

        // A failed delete is caught and reported as a warning with details at debug level, so the
        // unregistration is still counted as done.
        try
        {
            _logger.Info($"Deleting sync root @ \"{syncRootPath}\" ...");
            // Recursive deletion removes the sync root and everything under it, and the token is
            // forwarded.
            _fileUtils.DeleteDirectory(syncRootPath, recursive: true, cToken);
            _logger.Info("Sync root deleted.");
        }
        catch (Exception e)
        {
            _logger.Warn("Sync root was unregistered, but deletion of the sync root failed. Please delete the sync root manually.");
            _logger.Debug(e);
        }
    }
    /// <summary>
    /// Example: provider "Acme", SID "S-1-5-21-1", account "Default" give "Acme!S-1-5-21-1!Default".
    /// The separators are part of the id, so the form the engine registers the root with is used.
    /// </summary>
    private static string GetSyncRootId(string providerName, string accountName, string userSID)
    {
        // This wrapper takes the account before the SID, but the engine method takes the SID
        // before the account, so the arguments are reordered here.
        return TorneTorCloudFileSystem.GetSyncRootId(providerName, userSID, accountName);
    }
}
