/*
 * ShowAsync with an entry stores the entry, asks the view to appear and come to the front, then
 * fetches the entry's current link. Fetch, save and delete all run through RunAsync, which holds
 * IsBusy during the call and turns exceptions into ErrorMessage. ApplyLink copies a server link,
 * or null, into _link and the bound fields. Whether _link is set decides between creating and
 * updating on save. One cancellation source serves every call for the object's lifetime and is
 * released in Dispose.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.PublicLink;
using TorneTor.Rest.Exceptions;
using TorneTor.Tray.Utils;
using TorneTor.Tray.Validation;
using TorneTor.Tray.ViewModelBehavior;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using log4net;

namespace TorneTor.Tray.Windows.PublicLink;

/// <summary>
/// Creates, changes, copies and deletes the public link of a synced entry. The link's access
/// control (password, expiry date, download limit) is checked here first and then by the server,
/// whose link policy may demand more.
/// </summary>
public sealed partial class LinkCreatorWindowViewModel : ObservableValidator, ILinkCreatorWindowViewModel,
    IShowableViewBehavior, IForegroundViewBehavior, ICloseableViewBehavior
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(LinkCreatorWindowViewModel));
    private readonly ILinkResource _linkResource;
    private readonly IWPFUtils _wpfUtils;
    /// <summary>
    /// Shared by all server calls; cancellations are swallowed in RunAsync, so they leave no
    /// message.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    private RegistryEntry _entry;
    /// <summary>
    /// Null while the entry has no link; SaveLinkAsync then creates one instead of updating.
    /// </summary>
    private Link _link;

    [ObservableProperty] private string _title;
    [ObservableProperty] private string _entryName;
    [ObservableProperty] private string _linkUrl;
    [ObservableProperty] private bool _hasLink;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage;

    [ObservableProperty] private bool _isPasswordProtected;
    [ObservableProperty] private string _password;

    [ObservableProperty] private bool _hasExpiryDate;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [DateTimeInFuture]
    private DateTime _expiryDate = DateTime.Today.AddDays(7);

    [ObservableProperty] private bool _hasDownloadLimit;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Range(0, int.MaxValue)]
    private int _downloadLimit;

    [ObservableProperty] private string _downloadsText;
    [ObservableProperty] private string _viewsText;

    public event Action RequestShow;
    public event Action RequestForegroundWindow;
    public event Action RequestClose;

    private CancellationToken Token => _cancellationTokenSource.Token;

    public LinkCreatorWindowViewModel(ILinkResource linkResource, IWPFUtils wpfUtils)
    {
        _linkResource = linkResource;
        _wpfUtils = wpfUtils;
    }

    /// <summary>
    /// This overload has no entry to load the link for, so it refuses.
    /// </summary>
    public Task ShowAsync() => throw new InvalidOperationException("Use ShowAsync with the registry entry to open the link creator.");

    public async Task ShowAsync(RegistryEntry registryEntry)
    {
        _entry = registryEntry;
        Title = Messages.PublicLink;
        EntryName = registryEntry.DisplayName;

        RequestShow?.Invoke();
        RequestForegroundWindow?.Invoke();

        await RunAsync(async () => ApplyLink(await _linkResource.GetLinkAsync(_entry.UserId, _entry.BackendId, _entry.FileType, Token)));
    }

    public void Close() => RequestClose?.Invoke();

    [RelayCommand]
    private Task SaveLinkAsync()
    {
        // Local checks run first; on a problem no server call is made and IsBusy stays untouched.
        ErrorMessage = GetAccessControlError();
        if (ErrorMessage != null)
        {
            return Task.CompletedTask;
        }

        // Unticked options go out as null. ApplyLink clears Password, so saving an existing
        // protected link needs the password typed again, or the local check refuses.
        var accessControl = new LinkAccessControl
        {
            Password = IsPasswordProtected ? Password : null,
            ExpiryDate = HasExpiryDate ? ExpiryDate : null,
            DownloadLimit = HasDownloadLimit ? DownloadLimit : null
        };

        return RunAsync(async () =>
        {
            if (_link == null)
            {
                ApplyLink(await _linkResource.CreateLinkAsync(_entry.UserId, _entry.BackendId, _entry.FileType, accessControl, Token));
                return;
            }

            await _linkResource.UpdateLinkAsync(_entry.UserId, _link.Id, accessControl, Token);
            // The update's result is not used; the link is fetched again so the URL, settings and
            // counters match the server.
            ApplyLink(await _linkResource.GetLinkAsync(_entry.UserId, _entry.BackendId, _entry.FileType, Token));
        });
    }

    [RelayCommand]
    private void CopyLink()
    {
        try
        {
            // Clipboard failures are logged and reported as a toast rather than thrown.
            _wpfUtils.CopyTextToClipboard(LinkUrl);
            Notifications.ShowToast?.Invoke(ToastSettings.Info(Messages.LinkCopiedToClipboard));
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to copy the link to the clipboard", ex);
            Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.LinkNotCopied));
        }
    }

    [RelayCommand]
    private Task DeleteLinkAsync()
    {
        var result = Notifications.ShowQuestionWindow?.Invoke(
            Messages.DeleteExternalLinkTitle,
            Messages.DeleteExternalLinkMessage,
            string.Format(Messages.DeleteExternalLinkDescription, EntryName));
        // Nothing happens without a confirmed answer, whether no question window handler is set or
        // the user declines.
        if (result?.UserConfirmed != true)
        {
            return Task.CompletedTask;
        }

        return RunAsync(async () =>
        {
            await _linkResource.DeleteLinkAsync(_entry.UserId, _entry.BackendId, _link.Id, Token);
            // After the server deletes the link, the form returns to its defaults with no link.
            ApplyLink(null);
        });
    }

    [RelayCommand]
    private void CloseButtonClick() => Close();

    /// <summary>
    /// The checks the window makes before asking the server; null when there is nothing to say.
    /// </summary>
    private string GetAccessControlError()
    {
        // Only the first problem is returned, password before date before limit.
        if (IsPasswordProtected && string.IsNullOrEmpty(Password))
            return Messages.LinkConstraintViolationNoPassword;
        // Field errors count only while the option is on; an invalid date with no expiry is
        // ignored.
        if (HasExpiryDate && GetErrors(nameof(ExpiryDate)).Any())
            return Messages.LinkDateInPast;
        if (HasDownloadLimit && GetErrors(nameof(DownloadLimit)).Any())
            return Messages.LinkDownloadLimitNegative;
        return null;
    }

    private void ApplyLink(Link link)
    {
        _link = link;
        HasLink = link != null;
        LinkUrl = link?.Url;
        IsPasswordProtected = link?.HasPassword ?? false;
        // The server only tells whether a password exists, so the box is ticked but left empty.
        Password = null;
        HasExpiryDate = link?.ExpiryDate != null;
        // Without an expiry date the picker falls back to a week from today, like the field's
        // initial value.
        ExpiryDate = link?.ExpiryDate ?? DateTime.Today.AddDays(7);
        HasDownloadLimit = link?.DownloadLimit != null;
        DownloadLimit = link?.DownloadLimit ?? 0;
        DownloadsText = link == null ? null : $"{link.Downloads}";
        ViewsText = link == null ? null : $"{link.Views}";
    }

    /// <summary>
    /// The server's refusals are shown in the window; a link policy violation names what the
    /// policy demands.
    /// </summary>
    private async Task RunAsync(Func<Task> linkOperation)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A cancelled call leaves ErrorMessage null, as cleared above.
            await linkOperation();
        }
        catch (OperationCanceledException)
        {
        }
        catch (BadRequestException ex)
        {
            // Bad requests carry the server's link policy in their body.
            ErrorMessage = GetLinkSettingsViolationText(ex.Content);
        }
        catch (ForbiddenException)
        {
            ErrorMessage = Messages.LinkFetchFailedPermissions;
        }
        catch (NotFoundException)
        {
            ErrorMessage = Messages.LinkNoLongerExists;
        }
        catch (Exception ex)
        {
            // Only unexpected failures are logged.
            _logger.Error("Failed to access the public link", ex);
            ErrorMessage = Messages.UnexpectedError;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string GetLinkSettingsViolationText(string responseContent)
    {
        var response = JsonSerializer.Deserialize<LinkSettingsErrorResponse>(responseContent);
        var mandatoryFields = response?.MandatoryFields ?? [];
        // A missing password wins over a missing expiry date: a body naming both gives only the
        // password message.
        if (mandatoryFields.Contains("password"))
            return Messages.LinkConstraintViolationNoPassword;
        if (mandatoryFields.Contains("expiry-date"))
            return Messages.LinkConstraintViolationNoExpiryDate;

        var passwordRequirements = response?.PasswordRequirements;
        // With no password requirements the generic invalid password text is used.
        if (passwordRequirements == null)
            return Messages.LinkConstraintViolationPasswordInvalid;

        // The too-short message and the localized required characters are joined with a space;
        // missing characters give an empty list.
        return string.Join(" ", Messages.LinkConstraintViolationPasswordTooShort,
            LinkPasswordRequirementLocalization.GetLocalizedRequirements(passwordRequirements.RequiredCharacters ?? []));
    }

    public void Dispose()
    {
        _cancellationTokenSource.CleanupSource();
    }
}
