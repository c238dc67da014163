/*
 * Shared base for modal dialog view models. A subclass fills a DialogSettings object and calls
 * Show, which copies the settings into bindable properties and raises RequestShowDialog so the
 * view can display itself modally. Show then passes the view's nullable answer to the subclass's
 * CreateResult, which builds the typed DialogResult. The OK command and SetResult report the
 * answer back to the view through SetDialogResult.
 */
using TorneTor.Tray.ViewModelBehavior;
using System;
using System.Threading.Tasks;
using TorneTor.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorneTor.Utils.Dialog;


namespace TorneTor.Tray.Windows.Dialog;

public interface IDialogBaseViewModel :
    ICloseableViewBehavior,
    IDialogResultViewBehavior,
    IShowableDialogViewBehavior,
    IViewModel;

public abstract partial class DialogBaseViewModel : ObservableObject, IDialogBaseViewModel
{
    [ObservableProperty]
    private string _title;
    [ObservableProperty]
    private string _message;
    [ObservableProperty]
    private bool _allowStateChange;
    /// <summary>
    /// Both this flag and RequirePositiveState feed IsOkButtonEnabled, so a change to either
    /// re-notifies it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOkButtonEnabled))]
    private bool _stateChangeChecked;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOkButtonEnabled))]
    private bool _requirePositiveState;
    [ObservableProperty]
    private string _stateChangeLabel;

    protected abstract DialogResult CreateResult(bool? dialogResult);

    /// <summary>
    /// OK is blocked only when a positive state is required and the box is unchecked; for example,
    /// RequirePositiveState true with StateChangeChecked false gives false.
    /// </summary>
    public virtual bool IsOkButtonEnabled => !RequirePositiveState || StateChangeChecked;

    public event Func<bool?>? RequestShowDialog;

    public event Action? RequestClose;

    public event Action<bool>? SetDialogResult;

    protected DialogResult Show(DialogSettings settings)
    {
        AllowStateChange = settings.AllowStateChange;
        Title = settings.Title;
        Message = settings.Message;
        StateChangeLabel = settings.StateChangeLabel;
        RequirePositiveState = settings.RequirePositiveState;

        // If no view has subscribed, dialogResult is null and CreateResult receives null.
        var dialogResult = RequestShowDialog?.Invoke();
        return CreateResult(dialogResult);
    }

    public Task ShowAsync() => throw new InvalidOperationException("Use Show to open the NotificationWindow.");
    protected void SetResult(bool result) => SetDialogResult?.Invoke(result);

    [RelayCommand]
    private void OnOkButtonClick()
    {
        // The generated command has no CanExecute, so the enabled rule is enforced here as well.
        if (!IsOkButtonEnabled)
            return;
        SetResult(true);
    }

    public void Close() => RequestClose.Invoke();

    public void Dispose()
    {
    }
}
