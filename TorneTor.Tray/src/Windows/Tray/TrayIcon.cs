/*
 * Shows the application's notification-area icon and keeps its image and tooltip in step with the
 * activity service's status. CDNotifyIcon passes everything through to a WinForms NotifyIcon
 * behind ICDNotifyIcon, and TrayIcon drives the icon only through that interface. The constructor
 * keeps the icon hidden, sets the tooltip, hooks the click handler and attaches the context menu.
 * Nothing becomes visible until ShowTrayIconWithDefaultIconState subscribes to status changes and
 * applies the current status. A left click opens the login window when no user is active and the
 * main window otherwise, and Dispose detaches both handlers before hiding and disposing the icon.
 */
using TorneTor.Localization;
using TorneTor.Resource.Users;
using TorneTor.Resources;
using TorneTor.Service.Activity;
using TorneTor.Tray.Controls;
using TorneTor.Tray.Messaging;
using log4net;
using Ninject;
using System;
using System.Threading;
using System.Windows.Forms;

namespace TorneTor.Tray.Windows.Tray
{
    /// <summary>
    /// Forwards each property and the click event straight to the single NotifyIcon it creates, and
    /// disposes that icon when it is disposed itself.
    /// </summary>
    internal class CDNotifyIcon : ICDNotifyIcon
    {
        private readonly NotifyIcon _icon = new NotifyIcon();

        public bool Visible { get => _icon.Visible; set => _icon.Visible = value; }

        public string Text { get => _icon.Text; set => _icon.Text = value; }

        public ContextMenuStrip ContextMenuStrip { get => _icon.ContextMenuStrip; set => _icon.ContextMenuStrip = value; }

        public System.Drawing.Icon Icon { get => _icon.Icon; set => _icon.Icon = value; }

        public void RegisterOnClick(EventHandler callback)
        {
            _icon.Click += callback;
        }

        public void UnregisterOnClick(EventHandler callback)
        {
            _icon.Click -= callback;
        }

        public void Dispose()
        {
            _icon.Dispose();
        }
    }

    public class TrayIcon : ITrayIcon
    {
        private readonly ICDNotifyIcon _icon;
        private readonly ILog _logger = LogManager.GetLogger(typeof(TrayIcon));
        private readonly IUserResource _userResource;
        private readonly IActivityService _activityService;

        /// <summary>
        /// The icon stays hidden here because no image has been assigned yet; the first Show* call
        /// sets one and makes it visible. Only the Menu strip of the built context menu view model
        /// is kept.
        /// </summary>
        [Inject]
        public TrayIcon(ICDNotifyIcon cdNotifyIcon, IUserResource userResource, IMainContextMenuResource mainContextMenu, IActivityService activityService)
        {
            _userResource = userResource;
            _activityService = activityService;

            _icon = cdNotifyIcon;

            _icon.Visible = false;
            _icon.Text = Assets.ApplicationName;
            _icon.RegisterOnClick(OnTrayIconClicked);

            var viewModel = mainContextMenu.BuildForForms();
            _icon.ContextMenuStrip = viewModel.Menu;
        }

        private void ShowIdle()
        {
            // Each state builds a new Icon from its resource at the system small-icon size so the
            // image fits the tray. The idle tooltip is the bare application name, while the other
            // states format that name into a localized message.
            _icon.Icon = new System.Drawing.Icon(Assets.menu_sync_status_neutral, SystemInformation.SmallIconSize);
            _icon.Text = Assets.ApplicationName;
            ShowTrayIcon();
        }

        private void ShowSyncing()
        {
            _icon.Icon = new System.Drawing.Icon(Assets.menu_sync_status_syncing, SystemInformation.SmallIconSize);
            _icon.Text = string.Format(TorneTor.Localization.Messages.TrayTooltipSyncing, Assets.ApplicationName);
            ShowTrayIcon();
        }

        private void ShowError()
        {
            _icon.Icon = new System.Drawing.Icon(Assets.menu_sync_status_error, SystemInformation.SmallIconSize);
            _icon.Text = string.Format(TorneTor.Localization.Messages.TrayTooltipError, Assets.ApplicationName);
            ShowTrayIcon();
        }

        private void ShowOffline()
        {
            _icon.Icon = new System.Drawing.Icon(Assets.menu_sync_status_offline, SystemInformation.SmallIconSize);
            _icon.Text = string.Format(TorneTor.Localization.Messages.TrayTooltipOffline, Assets.ApplicationName);
            ShowTrayIcon();
        }

        private void ShowWarn()
        {
            _icon.Icon = new System.Drawing.Icon(Assets.menu_sync_status_warn, SystemInformation.SmallIconSize);
            _icon.Text = string.Format(TorneTor.Localization.Messages.TrayTooltipWarn, Assets.ApplicationName);
            ShowTrayIcon();
        }

        private void ShowInitializing()
        {
            // Initializing reuses the syncing image and differs from the syncing state only in its
            // tooltip text.
            _icon.Icon = new System.Drawing.Icon(Assets.menu_sync_status_syncing, SystemInformation.SmallIconSize);
            _icon.Text = string.Format(TorneTor.Localization.Messages.TrayTooltipInitializing, Assets.ApplicationName);
            ShowTrayIcon();
        }

        private void ShowNotLoggedIn()
        {
            _icon.Icon = new System.Drawing.Icon(Assets.menu_sync_status_not_logged_in, SystemInformation.SmallIconSize);
            _icon.Text = string.Format(TorneTor.Localization.Messages.TrayTooltipNotLoggedIn, Assets.ApplicationName);
            ShowTrayIcon();
        }

        private void ShowTrayIcon()
        {
            _icon.Visible = true;
        }

        public void ShowTrayIconWithDefaultIconState()
        {
            // Subscribing before reading ActivityStatus means a change raised in between is still
            // delivered. The direct call then paints the current status at once instead of waiting
            // for the next change event.
            _activityService.OnActivityStatusChanged += OnActivityStatusChanged;
            OnActivityStatusChanged(_activityService.ActivityStatus);
        }

        private void UpdateIconState(ActivityStatus status)
        {
            switch (status)
            {
                case ActivityStatus.ERROR:
                    ShowError();
                    break;
                case ActivityStatus.SYNCING:
                    ShowSyncing();
                    break;
                case ActivityStatus.OFFLINE:
                    ShowOffline();
                    break;
                case ActivityStatus.WARNING:
                    ShowWarn();
                    break;
                // PAUSED uses the same icon and tooltip as INITIAL_SYNC.
                case ActivityStatus.PAUSED:
                case ActivityStatus.INITIAL_SYNC:
                    ShowInitializing();
                    break;
                case ActivityStatus.NOT_LOGGED_IN:
                    ShowNotLoggedIn();
                    break;
                // Any status not listed above falls back to the neutral image and the plain
                // application-name tooltip.
                default:
                    ShowIdle();
                    break;
            }
        }

        /// <summary>
        /// This is an async void event handler, so the catch is what keeps a failing user lookup or
        /// window request from escaping into the UI message loop. Such failures are only logged as
        /// warnings.
        /// </summary>
        private async void OnTrayIconClicked(object? sender, EventArgs? args)
        {
            try
            {
                // Mouse clicks arrive as MouseEventArgs; any other argument type, and any click
                // with a button other than the left one, is ignored.
                if (args is not MouseEventArgs mouseEventArgs || mouseEventArgs.Button != MouseButtons.Left)
                {
                    return;
                }

                var hasActiveUser = await _userResource.HasActiveUserAsync(CancellationToken.None);
                if (!hasActiveUser)
                {
                    // The login request is a plain call, whereas the main window request is
                    // awaited, so an exception from either one reaches the catch below.
                    WindowNotifier.Notify<ShowLoginWindow>();
                }
                else
                {
                    await WindowNotifier.NotifyAsync<ShowMainWindow>();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Cannot open window at this point", ex);
            }
        }

        private void OnActivityStatusChanged(ActivityStatus newActivityStatus)
        {
            UpdateIconState(newActivityStatus);
        }

        /// <summary>
        /// This only removes the click handler; the icon stays visible and keeps following status
        /// changes.
        /// </summary>
        public void MakeNonInteractable()
        {
            _icon.UnregisterOnClick(OnTrayIconClicked);
        }

        public void Dispose()
        {
            // Both handlers are detached first so that no click or status event reaches the icon
            // after it is disposed. Hiding it before Dispose removes it from the notification
            // area.
            MakeNonInteractable();
            _activityService.OnActivityStatusChanged -= OnActivityStatusChanged;

            _icon.Visible = false;
            _icon.Dispose();
        }
    }
}
