/*
 * Lets the user pick one collection folder as the target for one or more registry entries, and
 * returns the pick as a CollectionFolderBrowserResult. ShowDialogAsync sets the header text and
 * thumbnail, raises RequestShow, loads the location browser in single-select mode, hooks its
 * events and then waits for the base class to report the close. Browser events update
 * SelectedTarget and ShowOkButton, and the OK and Cancel commands set DialogResult before closing.
 */
using TorneTor.Tray.ViewModelBehavior;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using TorneTor.Persistence.Registry;
using TorneTor.Tray.Controls;
using TorneTor.Utils.Dialog;
using TorneTor.Localization.Features.UI.CollectionFolderBrowser;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorneTor.Tray.Windows.Dialog;

public partial class CollectionFolderBrowserViewModel : DialogViewModel, ICollectionFolderBrowserViewModel, IShowableViewBehavior
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionFolderBrowserViewModel));

    #region NotifyPropertyChanging

    [ObservableProperty]
    private string _description;
    
    [ObservableProperty]
    private string _targetDescription;

    /// <summary>
    /// Setting this also raises change notification for HasSelected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelected))]
    private ILocationBrowserItemViewModel _selectedTarget;

    [ObservableProperty]
    private bool _showOkButton = true;

    [ObservableProperty]
    private IDocumentThumbnailViewModel _thumbnailControl;

    [ObservableProperty]
    private ILocationBrowserViewModel _locationBrowser;

    #endregion

    private string _userId;

    public string UniqueViewModelKey => _userId;

    public event Action RequestShow;

    public bool HasSelected => SelectedTarget != null;

    public CollectionFolderBrowserViewModel(
        IDocumentThumbnailViewModel documentThumbnailViewModel, ILocationBrowserViewModel locationBrowser)
    {
        LocationBrowser = locationBrowser;
        ThumbnailControl = documentThumbnailViewModel;
    }

    /// <summary>
    /// Always throws, since only ShowDialogAsync loads the browser and returns the chosen target.
    /// </summary>
    public Task ShowAsync() => throw new InvalidOperationException("Use ShowDialogAsync to open the CollectionFolderBrowserWindow.");

    public async Task<CollectionFolderBrowserResult> ShowDialogAsync(string userId, IEnumerable<RegistryEntry> entries, string restrictedBackendId = null)
    {
        ArgumentNullException.ThrowIfNull(entries);

        _userId = userId;

        Description = CollectionFolderBrowserMessages.CollectionFolderBrowserDescription;
        LoadDocumentInfo(entries);

        // Raised before the browser loads, so the window shows while loading is still running.
        RequestShow?.Invoke();

        await LocationBrowser.LoadAsync(LocationBrowserSettings.SingleSelect(userId, restrictedBackendId), Token);

        RegisterLocationBrowserEvents();

        if (ThumbnailControl != null)
        {
            await ThumbnailControl.LoadThumbnailAsync(Token);
        }
        
        // True for OK, false for Cancel or for closing the window, or the value given to
        // MimicUserResponse.
        bool? dialogResult = await WaitForCloseAsync();
        _logger.Debug($"User responded to {nameof(CollectionFolderBrowserWindow)} (Response: {dialogResult.GetValueOrDefault()} CollectionId: '{SelectedTarget?.CollectionId}' FolderId: '{SelectedTarget?.FolderId}')");
        // The ids come from the location browser's current selection and are null when nothing is
        // selected.
        return new CollectionFolderBrowserResult(dialogResult, LocationBrowser.SelectedTarget?.CollectionId, LocationBrowser.SelectedTarget?.FolderId);
    }

    private void LoadDocumentInfo(IEnumerable<RegistryEntry> entries)
    {
        int entryCount = entries.Count();
        // Several entries show only a count, e.g. three entries fill the multiple-items message
        // with 3, and no thumbnail is loaded.
        if (entryCount > 1)
        {
            TargetDescription = string.Format(CollectionFolderBrowserMessages.CollectionFolderBrowserMultiple, entryCount);
            return;
        }

        // With one entry, its display name is shown and its thumbnail is built from it.
        RegistryEntry entry = entries.FirstOrDefault();
        TargetDescription = entry.DisplayName;
        ThumbnailControl.Load(DocumentThumbnailControlSettings.FromRegistryEntry(entry));
    }

    public Task<CollectionFolderBrowserResult> ShowDialogAsync(RegistryEntry entry, string restrictedBackendId = null)
    {
        ArgumentNullException.ThrowIfNull(entry);

        return ShowDialogAsync(entry.UserId, new[] { entry }, restrictedBackendId);
    }

    public override void Dispose()
    {
        base.Dispose();
        // The location browser is disposed together with the dialog.
        LocationBrowser.Dispose();
    }

    private void RegisterLocationBrowserEvents()
    {
        // Removing each handler before adding it keeps a repeated ShowDialogAsync on this instance
        // from subscribing it twice.
        LocationBrowser.OnSingleSelectionChanged -= OnLocationBrowserItemSelectionChanged;
        LocationBrowser.OnSingleSelectionChanged += OnLocationBrowserItemSelectionChanged;

        LocationBrowser.OnErrorStateChanged -= OnLocationBrowserErrorStateChanged;
        LocationBrowser.OnErrorStateChanged += OnLocationBrowserErrorStateChanged;
    }

    private void OnLocationBrowserErrorStateChanged(bool hasError)
    {
        // OK stays hidden while the browser reports an error.
        ShowOkButton = !hasError;
    }

    private void OnLocationBrowserItemSelectionChanged(ILocationBrowserItemViewModel newItem)
    {
        SelectedTarget = newItem;
    }

    [RelayCommand]
    private void OnOkButtonClicked()
    {
        // Set before Close so the base closing handler keeps true instead of defaulting to false.
        DialogResult = true;
        Close();
    }

    [RelayCommand]
    private void OnCancelButtonClicked()
    {
        DialogResult = false;
        Close();
    }
}
