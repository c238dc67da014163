/*
 * Drives the upload settings tab: it exposes a data path changer view model with path changes
 * switched off, shows or hides the data path group depending on whether OVERRIDE_BASE_DIR_PATH is
 * set in the registry, and on save persists a newly chosen sync base directory. The selected path
 * is not read from the changer directly but requested through WeakReferenceMessenger, with
 * LoadDataPathChanger sent on load and FetchDataPathSelection on save. A relay command builds a
 * user feedback report, shows it in a report dialog and sends it only if the user confirms.
 * Disposing the view model disposes the changer.
 */
using System.CodeDom.Compiler;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorneTor.Localization;
using TorneTor.Tray.Controls.ViewModel;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Utils;
using TorneTor.Tray.Windows.Dialog;
using TorneTor.Tray.Windows.Settings.Behaviors;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Ninject.Syntax;
using static TorneTor.Utils.DataPathUtils;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using System;
using TorneTor.Service.Transfer;
using TorneTor.Resource.Settings;
using static TorneTor.Resource.Settings.SettingKeys;
using TorneTor.CommunicationService.Model;
using TorneTor.Resources;
using TorneTor.Resource;
using TorneTor.Resource.ErrorHandling;
using System.Diagnostics.CodeAnalysis;

namespace TorneTor.Tray.Windows.Settings.Tabs;

public sealed partial class UploadSettingsTabViewModel : ObservableObject, ISettingsTabViewModel, ITabDisposableBehavior
{
    public UploadSettingsTabViewModel(IResolutionRoot resolutionRoot, ISyncDirValidationResource syncDirValidation, ISettingsResource settingsResource)
    {
        _resolutionRoot = resolutionRoot;
        _syncDirValidation = syncDirValidation;
        _settingsResource = settingsResource;

        DataPathChangerVM = ResolverUtils.SafeGet<DataPathChangerViewModel>(resolutionRoot);
        DataPathChangerVM.AllowPathChange = false;

        SendFeedbackGroupHeader = string.Format(TorneTor.Localization.Messages.ReportErrorTitle, Assets.ApplicationName);
    }
    
    [ObservableProperty]
    private string _sendFeedbackGroupHeader;

    private readonly IResolutionRoot _resolutionRoot;
    private readonly ISyncDirValidationResource _syncDirValidation;
    private readonly ISettingsResource _settingsResource;

    public DataPathChangerViewModel DataPathChangerVM { get; }

    /// <summary>
    /// Entries are logged under the UploadSettingsTab type, not under this view model's own type.
    /// </summary>
    private readonly ILog _logger = LogManager.GetLogger(typeof(UploadSettingsTab));

    [ObservableProperty] 
    private Visibility _dataPathGroupVisibility = Visibility.Collapsed;

    public Task LoadAsync(CancellationToken cToken)
    {
        // A registry override wins: when OVERRIDE_BASE_DIR_PATH is set the group is collapsed, and
        // SaveAsync skips path saving by the same check.
        DataPathGroupVisibility = _settingsResource.IsSetInRegistry(OVERRIDE_BASE_DIR_PATH) ? Visibility.Collapsed : Visibility.Visible;
        WeakReferenceMessenger.Default.Send<LoadDataPathChanger>(new LoadDataPathChanger());
        return Task.CompletedTask;
    }

    public async Task SaveAsync(SaveEventArgs args, CancellationToken cToken)
    {
        if (!_settingsResource.IsSetInRegistry(OVERRIDE_BASE_DIR_PATH))
        {
            await SaveSyncPathSettings();
        }

        // Downloads are unblocked on every save, including when the path is overridden, unchanged
        // or rejected by validation.
        FileTransferService.UnblockDownloads();
    }
    private async Task SaveSyncPathSettings()
    {
        string selectedBaseDirPath = WeakReferenceMessenger.Default.Send<FetchDataPathSelection>();
        // The comparison ignores case, so a selection of C:\Data\Sync against a current
        // c:\data\sync counts as unchanged and nothing is saved.
        if (string.Equals(SyncBaseDir, selectedBaseDirPath, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Debug($"User selected new sync dir path '{Obfuscator.Path(selectedBaseDirPath)}' which is identical to the current sync dir path. Doing nothing.");
            return;
        }

        // An invalid path is only logged; SaveAsync does not set CancelClose, so the save
        // completes and the window is not kept open.
        if (!await _syncDirValidation.ValidateSyncDirPathAsync(selectedBaseDirPath, true))
        {
            _logger.Warn($"User selected invalid sync dir path '{Obfuscator.Path(selectedBaseDirPath)}'");
            return;
        }

        SaveAndSetSyncDirPath(selectedBaseDirPath);
    }

    [RelayCommand]
    private async Task SendFeedbackAsync(CancellationToken cToken)
    {
        IErrorReportingResource errorReportResource = ResolverUtils.SafeGet<IErrorReportingResource>(_resolutionRoot);
        // The report is created before the dialog opens, so the user sees it in the dialog and the
        // same text is later sent unchanged.
        string report = await errorReportResource.CreateReportAsync(ErrorReportTag.USER_FEEDBACK, cToken, null);

        ReportErrorDialogResult result = WindowNotifier.Notify<ShowReportErrorDialogWindow>(
            new ShowReportErrorDialogWindow(new ReportErrorDialogSettings()
            {
                Icon = "/DesktopClient.Resources.Common;component/SVG/UI/comment.svg",
                Title = string.Format(TorneTor.Localization.Messages.ReportErrorTitle, Assets.ApplicationName),
                SendQuestion = string.Empty,
                CancelButton = TorneTor.Localization.Messages.Cancel,
                SendButton = TorneTor.Localization.Messages.SendButton,
                Subtitle = string.Format(TorneTor.Localization.Messages.HelpToImprove, Assets.ApplicationName),
                Report = report,
                Summary = TorneTor.Localization.Messages.SendDescriptionAndReport,
                TopMost = false
            })
        );

        // Cancelling the dialog discards the generated report and nothing is sent.
        if (!result.UserConfirmed)
        {
            return;
        }

        await errorReportResource.SendReportAsync(ErrorReportTag.USER_FEEDBACK, result, report);
    }

    public void Dispose()
    {
        DataPathChangerVM.Dispose();
    }
}
