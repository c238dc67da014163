/*
 * Holds the login error the user sees. A ShowLoginError message sets its message and status, and
 * the try-again command clears them and announces a retry. Whether the error shows depends only on
 * the message text. The constructor registers with the shared messenger and Dispose undoes it.
 */
using System;
using System.Threading.Tasks;
using TorneTor.Localization.Features.UI.Login;
using TorneTor.Tray.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TorneTor.Tray.Windows.Login.Forms;

public partial class LoginErrorViewModel
  : ObservableObject,
    IDisposable,
    IRecipient<ShowLoginError>
{
  /// <summary>
  /// True for any non-empty message; a status without a message keeps the error hidden.
  /// </summary>
  public bool IsVisible => !string.IsNullOrEmpty(this.ErrorMessage);

  /// <summary>
  /// The attribute also raises change notification for IsVisible, so bindings on it refresh
  /// whenever the message changes.
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(IsVisible))]
  private string _errorMessage;

  [ObservableProperty]
  private string _errorStatusMessage;

  public LoginErrorViewModel()
  {
    WeakReferenceMessenger.Default.RegisterAll(this);
  }

  public void Receive(ShowLoginError message)
  {
    this.SetErrorMessage(message.Message, message.Status);
  }

  private void SetErrorMessage(string message, string status = null)
  {
    ArgumentNullException.ThrowIfNull(message);

    this.ErrorMessage = message;
    this.ErrorStatusMessage = status;
  }

  [RelayCommand]
  private void OnTryAgainButtonClicked()
  {
    // Clearing before the synchronous send hides the error before any try-again recipient reacts.
    this.ResetError();

    WeakReferenceMessenger.Default.Send<LoginErrorTryAgainClicked>();
  }

  [RelayCommand]
  private Task OnOpenSettingsButtonClickedAsync()
  {
    WindowNotifier.Notify<CloseLoginWindow>();

    return WindowNotifier.NotifyAsync<ShowSettingsWindow>();
  }

  private void ResetError()
  {
    this.ErrorMessage = null;
    this.ErrorStatusMessage = null;
  }

  public void Dispose()
  {
    WeakReferenceMessenger.Default.UnregisterAll(this);
  }
}
