/*
 * Drives the tenant selection dialog. ShowDialogAsync raises RequestShow, loads the embedded
 * tenant selection control with the settings and the base Token, then awaits WaitForCloseAsync
 * from DialogViewModel for the result. OK writes the selection back only when it validates. Cancel
 * just closes.
 */
using TorneTor.Tray.Controls.Model;
using TorneTor.Tray.Controls.ViewModel;
using TorneTor.Tray.ViewModelBehavior;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorneTor.Tray.Windows.Dialog;

public sealed partial class TenantSelectionDialogViewModel : DialogViewModel, IShowableViewBehavior, ITenantSelectionDialogViewModel
{
    [ObservableProperty]
    private IUserTenantSelectionViewModel _userTenantControl;

    public event Action RequestShow;

    public TenantSelectionDialogViewModel(IUserTenantSelectionViewModel userTenantControl)
    {
        _userTenantControl = userTenantControl;
    }

    public async Task<bool?> ShowDialogAsync(UserTenantSelectionSettings settings)
    {
        // The view is shown first, so it is already open while LoadAsync runs.
        RequestShow?.Invoke();

        await UserTenantControl.LoadAsync(settings, Token);

        // Completes only once the dialog has closed, and yields whatever DialogResult the base
        // holds at that point.
        return await WaitForCloseAsync();
    }

    public Task ShowAsync()
    {
        throw new InvalidOperationException("Use ShowDialogAsync to open the TenantSelectionDialogWindow.");
    }

    [RelayCommand]
    private async Task OkButtonClicked()
    {
        // An invalid selection leaves the dialog open with no result set, so the user can correct
        // it.
        if (!UserTenantControl.ValidateCurrentTenantSelection())
        {
            return;
        }

        await UserTenantControl.ApplyCurrentTenantSelectionAsync(Token);

        // Set before Close, so the closing handler keeps true instead of writing false.
        DialogResult = true;
        Close();
    }

    [RelayCommand]
    private void CancelButtonClicked()
    {
        // DialogResult is not set here, so the result comes from the base class's closing
        // handling.
        Close();
    }

    public override void Dispose()
    {
        base.Dispose();

        // The injected control is disposed as well, after the base cleanup.
        UserTenantControl?.Dispose();
    }
}
