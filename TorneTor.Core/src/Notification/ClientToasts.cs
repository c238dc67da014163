/*
 * Shows desktop toasts through an injected sender, holds back bursts of them, and sends clicks on
 * a toast to a handler chosen by the toast's arguments. The constructor registers four endpoints
 * in a dictionary keyed by each endpoint's Type, and a duplicate Type makes construction throw.
 * Clicks are handled only after ListenForActivation has been called. Each activation parses its
 * argument string, reads the Type key and awaits the matching endpoint under a timeout.
 * ShowBalloonTip asks the rate limiter first, which keeps its counters in shared fields. A toast
 * it holds back is still sent, but with its popup suppressed.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Utils;
using log4net;
using System.Collections.Concurrent;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace TorneTor.Notification
{
    public class ClientToasts : IClientToasts
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(ClientToasts));
        
        /// <summary>
        /// Milliseconds before the activation token is cancelled. A handler that stops on
        /// cancellation ends quietly, because OperationCanceledException is swallowed below.
        /// </summary>
        private const int ACTIVATION_PROCESSING_TIMEOUT = 5000;
        private const int MULTI_MESSAGE_DISPLAY_TIMEOUT_SECONDS = 10;
        public const int MULTI_MESSAGE_COOLDOWN_SECONDS = 5;
        public const int MAX_BALLON_TIPS_PER_COOLDOWN = 2;
        
        private readonly IToastSender _notificationSender;
        private readonly ITimeResource _timeResource;

        private int _multiMessageCount;
        /// <summary>
        /// Start of the running cooldown, or null when there is none. While it is set, the counter
        /// is left untouched.
        /// </summary>
        private DateTime? _multiMessageTime;
        /// <summary>
        /// When unset, this holds DateTime's default value, far in the past for any current clock,
        /// so the first call opens a fresh window.
        /// </summary>
        private DateTime _multiMessageWindowStart;

        private readonly ConcurrentDictionary<ClientToastType, IToastEndpoint> _registeredActivationEndpoints = new ConcurrentDictionary<ClientToastType, IToastEndpoint>();

        public ClientToasts(IToastSender notificationSender, ITimeResource timeResource,
            DefaultToastEndpoint defaultNotificationEndpoint, 
            EntryToastEndpoint entryNotificationEndpoint, PathToastEndpoint pathNotificationEndpoint, 
            WinSettingToastEndpoint winSettingNotificationEndpoint)
        {
            _notificationSender = notificationSender;
            _timeResource = timeResource;

            RegisterNotificationActivationEndpoint(defaultNotificationEndpoint);
            RegisterNotificationActivationEndpoint(entryNotificationEndpoint);
            RegisterNotificationActivationEndpoint(pathNotificationEndpoint);
            RegisterNotificationActivationEndpoint(winSettingNotificationEndpoint);
        }

        /// <summary>
        /// Sets a listener for notification activations to process possible actions
        /// like double click.
        /// </summary>
        public void ListenForActivation()
        {
            // Removing the handler before adding it keeps a single subscription, so calling this
            // again does not make the handler run twice.
            ToastNotificationManagerCompat.OnActivated -= OnToastActivated;
            ToastNotificationManagerCompat.OnActivated += OnToastActivated;
        }

        public void ShowBalloonTip(IToastSettings context)
        {
            if (SuppressNotificationDueToTooManyNotifications())
            {
                context.SuppressPopup = true;
            }

            _notificationSender.Show(context);
        }

        public void ClearToast(string tag, string group)
        {
            _notificationSender.Clear(tag, group);
        }
        
        /// <summary>
        /// This is async void because it is an event handler. Nothing awaits it, so every exception
        /// has to be caught here.
        /// </summary>
        private async void OnToastActivated(ToastNotificationActivatedEventArgsCompat args)
        {
            try
            {
                _logger.Debug("Notification activated with arguments \"" + Obfuscator.Path(args.Argument) + "\"");

                // Obtain the arguments from the notification
                var activationArguments = ToastArguments.Parse(args.Argument);

                if ( !activationArguments.TryGetValue("Type", out string notificationTypeStr) )
                {
                    _logger.Debug("No toast type provided in arguments. Ignoring activation.");
                    return;
                }

                // Enum.TryParse also accepts numeric strings. Such a value then works only if a
                // registered endpoint has that value.
                if ( !Enum.TryParse(notificationTypeStr, out ClientToastType notificationType) )
                {
                    _logger.Debug($"Invalid toast type '{notificationTypeStr}' provided in arguments. Ignoring activation.");
                    return;
                }


                if (!_registeredActivationEndpoints.TryGetValue(notificationType, out IToastEndpoint endpoint))
                {
                    _logger.Debug($"No endpoint registered for toast type '{notificationTypeStr}' provided in arguments. Ignoring activation.");
                    return;
                }

                // The source cancels its token after ACTIVATION_PROCESSING_TIMEOUT, and disposing
                // it when the method ends releases its timer.
                using var cTokenSource = new CancellationTokenSource(ACTIVATION_PROCESSING_TIMEOUT);
                await endpoint.HandleNotificationAsync(activationArguments, cTokenSource.Token);
            }
            catch(OperationCanceledException)
            {}
            catch(Exception e)
            {
                _logger.Warn("Failed to handle notification activation", e);
            }
        }

        private void RegisterNotificationActivationEndpoint(IToastEndpoint endpoint)
        {
            // TryAdd fails for a second endpoint with the same Type, so each type maps to exactly
            // one handler.
            if( !_registeredActivationEndpoints.TryAdd(endpoint.Type, endpoint) )
            {
                throw new ArgumentException($"Endpoint of type {endpoint.Type} already registered");
            }
        }

        /// <summary>
        /// Rate limit. The first two toasts within 5 seconds show. A third within that time starts a cooldown, shows one combined
        /// notice and is hidden. Every toast within 5 seconds of that start is hidden too. The
        /// first call after the window resets the count and shows. The counter is not synchronized,
        /// so callers are expected to use one thread.
        /// </summary>
        private bool SuppressNotificationDueToTooManyNotifications()
        {
            if (!_multiMessageTime.HasValue)
            {
                // The test is strictly greater than 5 seconds, so a call at exactly 5 s still
                // counts toward the old window.
                if ((_timeResource.UtcNow - _multiMessageWindowStart).TotalSeconds > MULTI_MESSAGE_COOLDOWN_SECONDS)
                {
                    _multiMessageCount = 0;
                    _multiMessageWindowStart = _timeResource.UtcNow;
                }
                _multiMessageCount++;
                // Example: calls at 0 s and 2 s count 1 and 2. At 3 s the count reaches 3, which
                // is above the limit of 2, so the cooldown starts at 3 s.
                if (_multiMessageCount > MAX_BALLON_TIPS_PER_COOLDOWN)
                {
                    _multiMessageTime = _timeResource.UtcNow;
                    ShowCombinedNotification();
                }
            }

            if (!_multiMessageTime.HasValue)
            {
                return false;
            }

            // Continuing the example, calls up to 8 s are suppressed. The first call after 8 s
            // ends the cooldown and is shown, but it is not counted.
            if ((_timeResource.UtcNow - _multiMessageTime.Value).TotalSeconds > MULTI_MESSAGE_COOLDOWN_SECONDS)
            {
                _multiMessageCount = 0;
                _multiMessageTime = null;
                return false;
            }

            return true;
        }

        private void ShowCombinedNotification()
        {
            // The notice goes straight to the sender rather than through ShowBalloonTip, so it is
            // not counted itself.
            _notificationSender.Show(ToastSettings.WinSetting(NotificationSeverity.INFO, Messages.NotificationsMultiple, winSetting: "ms-actioncenter:", expiresOnReboot: true, DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(MULTI_MESSAGE_DISPLAY_TIMEOUT_SECONDS))));
        }
    }
}
