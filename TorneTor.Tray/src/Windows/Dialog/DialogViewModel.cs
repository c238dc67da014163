/*
 * Base class for dialog view models that turns closing the view into an awaitable result. Close
 * asks the view to close through RequestClose; the view then calls OnViewClosing, which ends the
 * polling loop in WaitForCloseAsync so that DialogResult is returned.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Tray.ViewEventReceivers;
using TorneTor.Tray.ViewModelBehavior;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorneTor.Tray.Windows.Dialog;

public abstract class DialogViewModel : ObservableObject, IViewClosingEventReceiver, ICloseableViewBehavior
{
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    private bool _isClosing;

    private bool? _fakedUserResponse;

    protected bool? DialogResult { get; set; }

    protected CancellationToken Token => _cancellationTokenSource.Token;

    public event Action RequestClose;

    public void OnViewClosing(object sender, CancelEventArgs args)
    {
        _isClosing = true;
        
        // Closing the window without OK or Cancel gives false, while a result already set, such as
        // true from OK, is kept.
        DialogResult ??= false;
    }

    protected virtual async Task<bool?> WaitForCloseAsync()
    {
        try
        {
            // A response set by MimicUserResponse is returned at once without waiting for the
            // view.
            if (_fakedUserResponse.HasValue)
            {
                return _fakedUserResponse;
            }

            while (!_isClosing && !Token.IsCancellationRequested)
            {
                // Polls every 50 ms; cancelling the token ends the wait through the exception
                // caught below, and DialogResult is returned as it stands, possibly null.
                await Task.Delay(50, Token);
            }
        }
        catch (OperationCanceledException)
        {
            // ignore operation canceled exceptions
        }

        return DialogResult;
    }

    public Task<bool?> ShowDialogAsync()
    {
        return WaitForCloseAsync();
    }

    public void Close()
    {
        RequestClose?.Invoke();
    }

    public virtual void Dispose()
    {
        _cancellationTokenSource.CleanupSource();
    }

    public void MimicUserResponse(bool userResponse)
    {
        _fakedUserResponse = userResponse;
    }
}
