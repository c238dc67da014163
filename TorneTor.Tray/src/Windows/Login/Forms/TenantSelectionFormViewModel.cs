/*
 * Drives the tenant selection step of the login form through the weak reference messenger. A
 * TenantSelectionFormShow message clears errors, makes the form visible, creates a fresh
 * cancellation source and loads the preselected tenants; ShowLoginError hides the form again. OK
 * either shows a no-selection error or sends the selected tenant data with the token, and Cancel
 * sends a cancel message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Tray.Controls.Model;
using TorneTor.Tray.Controls.ViewModel;
using TorneTor.Tray.Extensions;
using TorneTor.Tray.Messaging;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TorneTor.Tray.Windows.Login.Forms;

public sealed partial class TenantSelectionFormViewModel : ObservableObject, IRecipient<TenantSelectionFormShow>,
                                                           IRecipient<ShowLoginError>, IDisposable
{
    #region Protected properties

    [ObservableProperty]
    private IUserTenantSelectionViewModel _userTenantControl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsErrorMessageVisible))]
    private string _errorMessage;

    [ObservableProperty]
    private bool _isVisible;

    #endregion

    private CancellationTokenSource _cancellationTokenSource;

    /// <summary>
    /// Notified together with every ErrorMessage change, so the error text is visible only when it
    /// is non-empty.
    /// </summary>
    public bool IsErrorMessageVisible => !string.IsNullOrEmpty(ErrorMessage);

    public TenantSelectionFormViewModel(IUserTenantSelectionViewModel userTenantControl)
    {
        _userTenantControl = userTenantControl;

        // Subscribes every IRecipient handler of this instance; Dispose removes them again.
        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    public void Receive(TenantSelectionFormShow message)
    {
        ErrorMessage = null;
        IsVisible = true;
        // OK passes this token on, so the form must have been shown before OK is used.
        _cancellationTokenSource = new CancellationTokenSource();

        UserTenantControl.LoadPreselection(new UserTenantSelectionSettings(false, false, true), message.TenantSelection);
    }

    public void Dispose()
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        _cancellationTokenSource?.CleanupSource();
        UserTenantControl?.Dispose();
    }

    #region RelayCommands

    [RelayCommand]
    private async Task OkButtonClicked()
    {
        // An empty tenant selection stops here with an error and sends nothing.
        if (UserTenantControl.GetCurrentlySelectedTenantData()
                             .Length == 0)
        {
            ErrorMessage = Messages.LoginTenantSelectionErrorNoSelection;
            return;
        }

        ErrorMessage = null;

        await WeakReferenceMessenger.Default.SendAsync(new TenantSelectionFormSubmitted(UserTenantControl.GetCurrentlySelectedTenantData(), _cancellationTokenSource.Token));
    }

    [RelayCommand]
    private void CancelButtonClicked()
    {
        WeakReferenceMessenger.Default.Send<TenantSelectionFormCanceled>();
    }

    #endregion

    public void Receive(ShowLoginError message)
    {
        IsVisible = false;
    }
}
