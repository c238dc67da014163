/*
 * View model for a modal dialog where the user chooses a sync base directory. ShowDialog sets the
 * title, sends LoadDataPathChanger over the weak-reference messenger so the embedded changer view
 * model can load, asks the view to come to the foreground, then raises RequestShowDialog and
 * returns whatever the view's handler reports. The OK command asks the same messenger for the
 * selected path, validates it, and saves it only when it differs from the current base directory.
 * It then closes the dialog with a true result. When the view is closing, the embedded changer
 * view model is disposed.
 */
using TorneTor.Localization;
using TorneTor.Tray.Controls.ViewModel;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.ViewEventReceivers;
using TorneTor.Tray.ViewModelBehavior;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.ComponentModel;
using System.Threading.Tasks;
using Ninject.Syntax;
using TorneTor.Resource;
using System;

namespace TorneTor.Tray.Windows.Dialog;

public partial interface IDataPathWindowViewModel :
    ICloseableViewBehavior,
    IShowableDialogViewBehavior,
    IForegroundViewBehavior,
    IDialogResultViewBehavior,
    IViewClosingEventReceiver,
    IViewModel;

public sealed partial class DataPathWindowViewModel : ObservableObject, IDataPathWindowViewModel
{
    private readonly ISyncDirValidationResource _syncDirValidationResource;

    public DataPathChangerViewModel DataPathChangerVm { get; }

    [ObservableProperty]
    private string _title;

    public event Func<bool?>? RequestShowDialog;

    public event Action? RequestForegroundWindow;

    public event Action? RequestClose;

    public event Action<bool>? SetDialogResult;

    public DataPathWindowViewModel(IResolutionRoot resolutionRoot, ISyncDirValidationResource syncDirValidationResource)
    {
        _syncDirValidationResource = syncDirValidationResource;
        // The changer is resolved from the container and has path changes enabled here, before any
        // ShowDialog call.
        DataPathChangerVm = ResolverUtils.SafeGet<DataPathChangerViewModel>(resolutionRoot);
        DataPathChangerVm.AllowPathChange = true;
    }

    public bool? ShowDialog()
    {
        Title = Messages.DataPathWindowDialogTitle;
        // The load message goes out before the dialog is shown, so the changer is prepared before
        // the modal loop starts.
        WeakReferenceMessenger.Default.Send(new LoadDataPathChanger());
        RequestForegroundWindow?.Invoke();
        // Returns null when no view has subscribed to RequestShowDialog.
        return RequestShowDialog?.Invoke();
    }

    public Task ShowAsync()
    {
        throw new InvalidOperationException("Use ShowDialog to open the DataPathWindow.");
    }

    public void Close()
    {
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private async Task OnOkButtonClickedAsync()
    {
        // Sending a request message yields the recipient's reply, which converts to the selected
        // path; an empty or whitespace path ends the command and leaves the dialog open.
        string selectedBaseDirPath = WeakReferenceMessenger.Default.Send<FetchDataPathSelection>();
        if (string.IsNullOrWhiteSpace(selectedBaseDirPath))
            return;
        // A failed validation also returns early, so the dialog stays open.
        if (!await _syncDirValidationResource.ValidateSyncDirPathAsync(selectedBaseDirPath, true))
            return;
        // Saving is skipped when the choice equals the current base directory, but the dialog
        // still closes with true.
        if (selectedBaseDirPath != DataPathUtils.SyncBaseDir)
            DataPathUtils.SaveAndSetSyncDirPath(selectedBaseDirPath);

        SetDialogResult?.Invoke(true);
    }

    public void Dispose()
    {
        DataPathChangerVm.Dispose();
    }

    public void OnViewClosing(object? sender, CancelEventArgs args)
    {
        // Disposing on closing ties the changer's lifetime to this view.
        Dispose();
    }
}
