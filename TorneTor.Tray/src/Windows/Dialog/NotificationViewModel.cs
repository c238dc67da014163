/*
 * Notification dialog that shows a severity and returns only the state checkbox. Its public Show
 * overload takes settings that carry a severity, stores the severity, logs, and then defers to the
 * shared dialog flow.
 */
using log4net;
using TorneTor.Notification;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorneTor.Tray.Windows.Dialog;

public sealed partial class NotificationViewModel : DialogBaseViewModel, INotificationViewModel
{
    /// <summary>
    /// Changing Severity re-notifies all three flags, so bindings to them update together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInfo)), NotifyPropertyChangedFor(nameof(IsWarning)), NotifyPropertyChangedFor(nameof(IsError))]
    private NotificationSeverity _severity;

    public bool IsInfo => Severity == NotificationSeverity.INFO;
    public bool IsWarning => Severity == NotificationSeverity.WARNING;
    public bool IsError => Severity == NotificationSeverity.ERROR;

    private readonly ILog _logger = LogManager.GetLogger(typeof(NotificationViewModel));

    public DialogResult Show(NotificationDialogSettings settings)
    {
        Severity = settings.Severity;
        _logger.Info($"Notifying user '{settings.Title}' (AllowStateChange: {settings.AllowStateChange})");
        return base.Show(settings);
    }

    protected override DialogResult CreateResult(bool? dialogResult)
    {
        _logger.Info($"Notification '{Title}' closed (StateChange: {StateChangeChecked})");
        // The view's OK or cancel answer is ignored; only whether the checkbox was ticked is
        // returned.
        return new DialogResult(StateChangeChecked);
    }
}
