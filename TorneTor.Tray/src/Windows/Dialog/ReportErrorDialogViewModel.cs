/*
 * Backs a modal error-report dialog. ShowDialog copies the caller's texts into observable
 * properties, raises RequestShowDialog so the view can open modally, and then packs the view's
 * answer together with the user's message and the two include flags into a
 * ReportErrorDialogResult. The Send and Cancel commands only raise SetDialogResult with true or
 * false and leave closing to the view. ShowAsync throws, so ShowDialog is the only way to open
 * this dialog.
 */
using TorneTor.Tray.ViewEventReceivers;
using TorneTor.Tray.ViewModelBehavior;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Threading.Tasks;

namespace TorneTor.Tray.Windows.Dialog;

public sealed partial class ReportErrorDialogViewModel : ObservableObject, IReportErrorDialogViewModel,
    IShowableDialogViewBehavior, IDialogResultViewBehavior, ICloseableViewBehavior, IViewClosingEventReceiver
{
    /// <summary>
    /// The toolkit generator creates a public Title property that raises change notifications for
    /// the view's bindings. The same applies to each field below.
    /// </summary>
    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _subtitle;

    [ObservableProperty]
    private string _summary;

    [ObservableProperty]
    private string _report;

    /// <summary>
    /// UserMessage and the two include flags are filled in by the user and are not set by
    /// ApplySettings, so a reused instance keeps the values from its previous use.
    /// </summary>
    [ObservableProperty]
    private string _userMessage;

    [ObservableProperty]
    private string _sendQuestion;

    [ObservableProperty]
    private string _cancelButton;

    [ObservableProperty]
    private string _sendButton;

    [ObservableProperty]
    private string _icon;

    [ObservableProperty]
    private bool _shouldIncludeAllLogFiles;

    [ObservableProperty]
    private bool _shouldIncludeDatabase;

    [ObservableProperty]
    private bool _topMost;

    /// <summary>
    /// The view subscribes to this event and returns the modal dialog's outcome.
    /// </summary>
    public event Func<bool?> RequestShowDialog;
    public event Action RequestClose;
    public event Action<bool> SetDialogResult;

    public ReportErrorDialogResult ShowDialog(ReportErrorDialogSettings settings)
    {
        ApplySettings(settings);

        // If no handler is attached, result is null and result == true is false, so the report
        // counts as not sent. If several handlers are attached, the last one's return value is
        // used.
        var result = RequestShowDialog?.Invoke();

        return new ReportErrorDialogResult(
            result == true,
            UserMessage,
            ShouldIncludeAllLogFiles,
            ShouldIncludeDatabase);
    }

    private void ApplySettings(ReportErrorDialogSettings settings)
    {
        Title = settings.Title;
        Subtitle = settings.Subtitle;
        Summary = settings.Summary;
        Report = settings.Report;
        SendQuestion = settings.SendQuestion;
        CancelButton = settings.CancelButton;
        SendButton = settings.SendButton;
        Icon = settings.Icon;
        TopMost = settings.TopMost;
    }

    public Task ShowAsync()
    {
        throw new InvalidOperationException("Use ShowDialog to open the ReportErrorDialog.");
    }

    /// <summary>
    /// The generator strips the On prefix, which yields SendButtonClickCommand for the view to bind
    /// to.
    /// </summary>
    [RelayCommand]
    private void OnSendButtonClick()
    {
        SetDialogResult?.Invoke(true);
    }

    [RelayCommand]
    private void OnCancelButtonClick()
    {
        SetDialogResult?.Invoke(false);
    }

    public void Close()
    {
        RequestClose?.Invoke();
    }

    public void Dispose()
    {
        // nothing to dispose currently
    }

    /// <summary>
    /// This handler leaves e.Cancel untouched, so it never blocks the window from closing.
    /// </summary>
    public void OnViewClosing(object sender, CancelEventArgs e)
    {
    }
}
