/*
 * View model for the about window. ShowAsync fills in the title and version, raises RequestShow so
 * the view appears, then reads a build id from a file in the install directory and asks the update
 * resource for an available update, in that order. Both loads share one cancellation token source,
 * which Dispose passes to CleanupSource. A found update is kept in _update so the update-available
 * command can post it in a ShowUpdateWindow message. The view model only raises events, and
 * showing, hiding and closing are left to whoever subscribes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using log4net;
using TorneTor.Common.Utils;
using TorneTor.Config;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Update;
using TorneTor.Resources;
using TorneTor.Tray.Messaging;
using TorneTor.Utils;
using TorneTor.Model.Update;

namespace TorneTor.Tray.Windows.About;

public sealed partial class AboutWindowViewModel : ObservableObject, IAboutViewModel
{
    /// <summary>
    /// Built on every read. With dev props on, the result is the application name, the localized
    /// Desktop word and a trailing " DEVELOPER".
    /// </summary>
    private static string Title
    {
        get
        {
            var title = Assets.ApplicationName + " " + TorneTor.Localization.Messages.Desktop;
            if (Constants.IsUsingDevProps)
            {
                title += " DEVELOPER";
            }
            return title;
        }
    }

    /// <summary>
    /// Derived from BuildIdText, so it stays false until a build id has been read and accepted.
    /// </summary>
    public bool BuildIdVisible => !String.IsNullOrWhiteSpace(BuildIdText);
    private const string LAST_BUILD_ID_FILE_NAME = "last-build-id";
    /// <summary>
    /// Exactly eight lowercase hex digits: "0a1b2c3d" passes, while "0A1B2C3D" or a nine-digit
    /// value fails.
    /// </summary>
    private const string BUILD_ID_CONTENT_REGEX = "^[0-9a-f]{8}$";
    private readonly ILog _logger = LogManager.GetLogger(typeof(AboutWindowViewModel));
    private readonly IProcessUtils _processUtils;
    private readonly IFileUtils _fileUtils;
    private readonly IUpdateResource _updateResource;
    private readonly ISettingsResource _settingsResource;
    /// <summary>
    /// Its token is passed to both the file read and the update query.
    /// </summary>
    private readonly CancellationTokenSource _aboutWindowCancellationTokenSource = new();
    /// <summary>
    /// Stays null when updates are disabled or none is found, in which case the update click only
    /// hides the window.
    /// </summary>
    private ClientUpdate? _update;

    public event Action? RequestShow;
    public event Action? RequestHide;
    public event Action? RequestClose;

    public AboutWindowViewModel(IProcessUtils processUtils,
                                IFileUtils fileUtils,
                                IUpdateResource updateResource,
                                ISettingsResource settingsResource)
    {
        _processUtils = processUtils;
        _fileUtils = fileUtils;
        _updateResource = updateResource;
        _settingsResource = settingsResource;
        StartupLocation = WindowStartupLocation.CenterScreen;
        UpdateAvailableVisible = false;
    }

    public async Task ShowAsync()
    {
        AboutTitle = Title;
        AboutVersion = TorneTor.Localization.Messages.Version + " " + Constants.ApplicationVersion;
        // Raised before the loads so the window appears with its title and version while the build
        // id and update check are still pending.
        RequestShow?.Invoke();
        await LoadBuildIdFromFileAsync();
        await LoadUpdateInformationAsync();
    }

    private async Task LoadUpdateInformationAsync()
    {
        // When the DISABLE_UPDATES setting is present, no check runs, so the loading flag stays
        // false and the update banner stays hidden.
        if (_settingsResource.IsSetInRegistry(SettingKeys.DISABLE_UPDATES))
        {
            return;
        }
        // Brackets the await so the view can show progress while the update resource is queried.
        IsLoadingUpdateInformation = true;
        _update = await _updateResource.TryGetAvailableUpdateAsync(_aboutWindowCancellationTokenSource.Token);
        IsLoadingUpdateInformation = false;

        if (_update is not null)
        {
            ShowNewVersionAvailable(_update.Info);
        }
    }

    private async Task LoadBuildIdFromFileAsync()
    {
        try
        {
            var lastBuildIdPath = Path.Combine(PathUtils.GetInstallDir(), LAST_BUILD_ID_FILE_NAME);
            var lastBuildId = await _fileUtils.FileReadAllTextAsync(lastBuildIdPath, _aboutWindowCancellationTokenSource.Token);
            // An empty or whitespace file leaves BuildIdText null, so BuildIdVisible stays false.
            if (String.IsNullOrWhiteSpace(lastBuildId))
            {
                return;
            }
            // Because .NET's $ also matches before a final newline, content such as "0a1b2c3d\n"
            // passes and is stored with the newline.
            if (!BuildIdContentRegex().IsMatch(lastBuildId))
            {
                _logger.Warn($"Invalid build id found in file {lastBuildIdPath}: {lastBuildId}");
                return;
            }

            BuildIdText = lastBuildId;
        }
        catch (Exception e)
        {
            // Any exception is logged as a warning and swallowed, so the update check in ShowAsync
            // still runs afterwards.
            _logger.Warn("Failed to load last build id", e);
        }
    }

    private void ShowNewVersionAvailable(UpdateInfo? update)
    {
        // When Info is null, the interpolation renders nothing after the word Version.
        UpdateAvailableText = $"{TorneTor.Localization.Messages.NewVersionAvailable}, {TorneTor.Localization.Messages.Version} {update?.Version}";
        UpdateAvailableVisible = true;
    }

    private void Hide()
    {
        RequestHide?.Invoke();
    }

    public void Close()
    {
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void OnUpdateAvailableClick()
    {
        // The update is posted only when one was found, but the about window is hidden either way.
        if (_update is not null)
        {
            WindowNotifier.Notify<ShowUpdateWindow>(new ShowUpdateWindow(_update));
        }
        Hide();
    }

    [RelayCommand]
    private void OnOpenHyperlinkClicked(Uri url)
    {
        // The hyperlink arrives as a Uri through the generated command and is passed on to OpenUrl
        // as a string.
        _processUtils.OpenUrl(url.ToString());
    }

    [GeneratedRegex(BUILD_ID_CONTENT_REGEX)]
    private static partial Regex BuildIdContentRegex();

    public void Dispose()
    {
        _aboutWindowCancellationTokenSource.CleanupSource();
    }

    [ObservableProperty]
    private WindowStartupLocation _startupLocation;

    [ObservableProperty]
    [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
    private string? _aboutTitle;

    [ObservableProperty]
    [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
    private string? _aboutVersion;

    [ObservableProperty]
    private bool _updateAvailableVisible;

    [ObservableProperty]
    [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
    private string? _updateAvailableText;

    /// <summary>
    /// Setting this also raises change notification for BuildIdVisible, which is computed from it.
    /// </summary>
    [ObservableProperty]
    [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
    [NotifyPropertyChangedFor(nameof(BuildIdVisible))]
    private string? _buildIdText;

    /// <summary>
    /// True only while TryGetAvailableUpdateAsync is being awaited.
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingUpdateInformation;
}
