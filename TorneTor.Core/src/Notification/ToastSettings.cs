/*
 * Describes one Windows toast notification and shows it. The static factory methods fill in
 * message, severity, tag, click arguments and footer for common cases: plain messages, file paths,
 * registry entries and Windows settings. PrepareAndShow builds the visible content through
 * GetBuilder, then, inside the show callback, copies expiry, popup, tag, group and data onto the
 * toast. The caller's CustomizeToast runs last, after those values are set. Severity picks both
 * the logo icon and the toast group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorneTor.Persistence.Registry;
using TorneTor.Resources;
using TorneTor.Utils;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace TorneTor.Notification
{
    public class ToastSettings : IToastSettings
    {
        /// <summary>
        /// App-package URIs for the logo icons. GetIconPathForSeverity picks one by severity.
        /// </summary>
        private const string ICON_PATH_INFO = "ms-appx:///Images/Toast/info.png";
        private const string ICON_PATH_WARN = "ms-appx:///Images/Toast/warning.png";
        private const string ICON_PATH_ERROR = "ms-appx:///Images/Toast/error.png";

        /// <summary>
        /// show Application name if null
        /// </summary>
        public string Title { get; init; }

        /// <summary>
        /// Subtitle display right below the title
        /// </summary>
        public string Subtitle { get; init; }

        /// <summary>
        /// Footer display right below the message
        /// </summary>
        public string Footer { get; init; }

        /// <summary>
        /// Display main message of the notification
        /// </summary>
        public string Message { get; private init; }

        /// <summary>
        /// Group notification with identical tag and replace existing with the same tag
        /// </summary>
        public string Tag { get; private init; }

        /// <summary>
        /// Always sent as the integer argument "Type", so a click handler can tell what kind of
        /// toast was activated. Factories that do not set it leave the enum's default value.
        /// </summary>
        public ClientToastType Type { get; private init; }

        /// <summary>
        /// The severity of the toast also determines the icon
        /// </summary>
        public NotificationSeverity Severity { get; private init; }

        /// <summary>
        /// The toast arguments needed to be handled when the toast click is registered in OnNotificationActivated
        /// </summary>
        public Dictionary<string, string> Arguments { get; private init; }

        /// <summary>
        /// Unlike the other properties it has a public setter, so it can be changed after a factory
        /// has built the settings. Only Create sets it among the factories.
        /// </summary>
        public bool SuppressPopup { get; set; }

        /// <summary>
        /// The toast notification will not be shown after a reboot of the machine
        /// </summary>
        public bool ExpiresOnReboot { get; private init; }

        /// <summary>
        /// When a toast is dismissed, then full remove the toast by id<br/>
        /// This should only used for same type of notification, e.g. when a registry entry has the same id<br/>
        /// The DesktopNotificationHistory only can remove notifications by id for the currentDomain
        /// </summary>
        public bool RemoveDirectlyAfterDismiss { get; private set; }

        /// <summary>
        /// Copied into the toast's NotificationData when not null. WinSetting is the only factory
        /// that fills it.
        /// </summary>
        public Dictionary<string, string> Data { get; private init; }

        /// <summary>
        /// Set the time after which the toast no longer will be displayed in the action center
        /// </summary>
        public DateTimeOffset? ExpirationTime { get; private init; }

        /// <summary>
        /// customizeToast is invoked unconditionally inside the show callback, so it must not be
        /// null. Because it runs after every other assignment, it can override any of them.
        /// </summary>
        public void PrepareAndShow(CustomizeToast customizeToast)
        {
            var builder = GetBuilder();
            builder.Show(toast =>
            {
                // Set the rest of the looks settings
                if (!AppEnvironmentUtils.WinBuildVersionLower18362)
                {
                    // Only applied when the Windows build is not lower than 18362; on older builds
                    // ExpiresOnReboot has no effect.
                    toast.ExpiresOnReboot = ExpiresOnReboot;
                }

                toast.SuppressPopup = SuppressPopup;
                toast.ExpirationTime = ExpirationTime;

                // A null, empty or whitespace tag is not assigned at all, so such a toast carries
                // no tag.
                if (!string.IsNullOrWhiteSpace(Tag))
                {
                    toast.Tag = Tag;
                }

                // The group is the severity's enum name, for example "WARNING". Two toasts with
                // the same tag but different severities therefore fall into different groups.
                toast.Group = Severity.ToString();

                if (Data != null)
                {
                    // The identity Select passes the pairs through as an enumerable of key/value
                    // pairs for the NotificationData constructor.
                    toast.Data = new NotificationData(Data
                                                          .Select(o => o));
                }


                customizeToast.Invoke(toast);
            });
        }

        /// <summary>
        /// Content goes in this order: attribution text, logo, optional subtitle, message, optional
        /// footer, then the arguments delivered on click.
        /// </summary>
        private ToastContentBuilder GetBuilder()
        {
            // info can not be generated because its restricted for UWP
            var builder = new ToastContentBuilder();

            builder.SetToastScenario(ToastScenario.Default);

            // Only a null Title falls back to the application name; an empty string is used as is.
            builder.AddAttributionText(Title ?? Assets.ApplicationName);

            string iconPath = GetIconPathForSeverity(Severity);
            builder.AddAppLogoOverride(new Uri(iconPath));

            // Only null skips the subtitle. The footer below is also skipped when empty, so an
            // empty Subtitle still adds a text element.
            if (Subtitle != null)
            {
                builder.AddText(Subtitle,
                                    AdaptiveTextStyle.Title);
            }

            // hintMaxLines limits the main message to two lines.
            builder.AddText(Message,
                                AdaptiveTextStyle.Default,
                                hintMaxLines: 2);


            if (!string.IsNullOrEmpty(Footer))
            {
                builder.AddText(Footer,
                                    AdaptiveTextStyle.CaptionSubtle);
            }

            // "Type" is added before the caller's Arguments, so it is present even when Arguments
            // is null.
            builder.AddArgument("Type", (int) Type);
            if (Arguments != null)
            {
                foreach (var (key, value) in Arguments)
                {
                    builder.AddArgument(key, value);
                }
            }

            return builder;
        }

        /// <summary>
        /// WARNING and ERROR have their own icons; INFO and any other value use the info icon.
        /// </summary>
        private string GetIconPathForSeverity(NotificationSeverity severity)
        {
            return severity switch
                   {
                       NotificationSeverity.WARNING => ICON_PATH_WARN,
                       NotificationSeverity.ERROR => ICON_PATH_ERROR,
                       _ => ICON_PATH_INFO
                   };
        }

        public static IToastSettings Info(string message)
        {
            return Info(message, null);
        }

        /// <summary>
        /// A null tag leaves the toast untagged, see PrepareAndShow.
        /// </summary>
        public static IToastSettings Info(string message, string tag)
        {
            return new ToastSettings
                   {
                       Message = message,
                       Severity = NotificationSeverity.INFO,
                       Tag = tag
                   };
        }

        public static IToastSettings Info(string message, string tag, bool expiresOnReboot)
        {
            return new ToastSettings
                   {
                       Message = message,
                       Severity = NotificationSeverity.INFO,
                       Tag = tag,
                       ExpiresOnReboot = expiresOnReboot
                   };
        }

        public static IToastSettings Info(string message, string tag, bool expiresOnReboot, DateTimeOffset expirationTime)
        {
            return new ToastSettings
                   {
                       Message = message,
                       Severity = NotificationSeverity.INFO,
                       Tag = tag,
                       ExpiresOnReboot = expiresOnReboot,
                       ExpirationTime = expirationTime
                   };
        }

        /// <summary>
        /// Throws for a null, empty or whitespace path. The tag is the hash code of the absolute
        /// form, so toasts for the same path share a tag. The PATH argument carries the path as
        /// given, and the footer shows only its file name.
        /// </summary>
        public static IToastSettings PathInfo(string message, string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);

            var dataPath = DataPathUtils.EnsureIsAbsolutePath(path);
            return new ToastSettings
                   {
                       Tag = dataPath.GetHashCode().ToString(),
                       Arguments = new Dictionary<string, string>
                                   {
                                       { "PATH", path }
                                   },
                       Message = message,
                       Severity = NotificationSeverity.INFO,
                       Type = ClientToastType.PATH,
                       Footer = Path.GetFileName(path)
                   };
        }


        public static IToastSettings EntryInfo(string message, RegistryEntry entry)
        {
            return EntryInfo(message, entry, null);
        }

        /// <summary>
        /// The entry id serves both as tag and as the ENTRY click argument, so a new toast for the
        /// same entry shares its tag. A null title shows the application name. A null entry throws
        /// on entry.Id.
        /// </summary>
        public static IToastSettings EntryInfo(string message, RegistryEntry entry, string title)
        {
            return new ToastSettings
                   {
                       Tag = entry.Id,
                       Arguments = new Dictionary<string, string>
                                   {
                                       { "ENTRY", entry.Id }
                                   },
                       Message = message,
                       Severity = NotificationSeverity.INFO,
                       Title = title,
                       Type = ClientToastType.ENTRY,
                       Footer = entry.DisplayName
                   };
        }

        public static IToastSettings Warn(string message)
        {
            // a toast that expires on restart is seen very rarely
            return Warn(message, null);
        }

        /// <summary>
        /// Without expiresOnReboot the default false is kept.
        /// </summary>
        public static IToastSettings Warn(string message, string tag)
        {
            // a toast that expires on restart is seen very rarely
            return new ToastSettings
                   {
                       Message = message,
                       Severity = NotificationSeverity.WARNING,
                       Tag = tag
                   };
        }

        public static IToastSettings Warn(string message, string tag, bool expiresOnReboot)
        {
            // a toast that expires on restart is seen very rarely
            return new ToastSettings
                   {
                       Message = message,
                       Severity = NotificationSeverity.WARNING,
                       Tag = tag,
                       ExpiresOnReboot = expiresOnReboot
                   };
        }

        /// <summary>
        /// No tag is set, so each such warning carries no tag.
        /// </summary>
        public static IToastSettings Warn(string message, bool expiresOnReboot, string footer)
        {
            return new ToastSettings
                   {
                       Message = message,
                       Severity = NotificationSeverity.WARNING,
                       Footer = footer,
                       ExpiresOnReboot = expiresOnReboot
                   };
        }


        /// <summary>
        /// Same shape as EntryInfo with WARNING severity and no custom title.
        /// </summary>
        public static IToastSettings EntryWarn(string message, RegistryEntry entry)
        {
            return new ToastSettings
                   {
                       Tag = entry.Id,
                       Arguments = new Dictionary<string, string>
                                   {
                                       { "ENTRY", entry.Id }
                                   },
                       Message = message,
                       Severity = NotificationSeverity.WARNING,
                       Type = ClientToastType.ENTRY,
                       Footer = entry.DisplayName
                   };
        }


        public static IToastSettings Error(string message)
        {
            return Error(message, null);
        }

        /// <summary>
        /// Same shape as EntryWarn but with ERROR severity, which also means the error icon and
        /// group.
        /// </summary>
        public static IToastSettings EntryError(string message, RegistryEntry entry)
        {
            return new ToastSettings
                   {
                       Tag = entry.Id,
                       Arguments = new Dictionary<string, string>
                                   {
                                       { "ENTRY", entry.Id }
                                   },
                       Message = message,
                       Severity = NotificationSeverity.ERROR,
                       Type = ClientToastType.ENTRY,
                       Footer = entry.DisplayName
                   };
        }

        /// <summary>
        /// Same path handling as PathInfo: validation, hashed absolute-path tag, original path as
        /// argument, file-name footer; only severity differs.
        /// </summary>
        public static IToastSettings PathError(string message, string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);

            var dataPath = DataPathUtils.EnsureIsAbsolutePath(path);
            return new ToastSettings
                   {
                       Tag = dataPath.GetHashCode().ToString(),
                       Arguments = new Dictionary<string, string>
                                   {
                                       { "PATH", path }
                                   },
                       Message = message,
                       Severity = NotificationSeverity.ERROR,
                       Type = ClientToastType.PATH,
                       Footer = Path.GetFileName(path)
                   };
        }

        public static IToastSettings Error(string message, string tag)
        {
            return new ToastSettings
                   {
                       Message = message,
                       Severity = NotificationSeverity.ERROR,
                       Tag = tag
                   };
        }

        /// <summary>
        /// A fresh GUID per call becomes both the tag and the value under the
        /// "RemoveDirectlyAfterDismiss" data key, so every call yields a differently tagged toast.
        /// The winSetting string travels as the "msSetting" click argument.
        /// </summary>
        public static IToastSettings WinSetting(NotificationSeverity severity, string message, string winSetting, bool expiresOnReboot,
            DateTimeOffset expirationTime)
        {
            string guid = Guid.NewGuid().ToString();
            return new ToastSettings
                   {
                       Message = message,
                       Severity = severity,
                       Type = ClientToastType.WIN_SETTING,
                       Arguments = new Dictionary<string, string>
                                   {
                                       { "msSetting", winSetting }
                                   },
                       Data = new Dictionary<string, string>
                              {
                                  { "RemoveDirectlyAfterDismiss", guid }
                              },
                       ExpiresOnReboot = expiresOnReboot,
                       Tag = guid,
                       ExpirationTime = expirationTime
                   };
        }

        /// <summary>
        /// The only factory that takes the toast type freely and sets SuppressPopup; Arguments and
        /// Data stay null.
        /// </summary>
        public static IToastSettings Create(ClientToastType type, NotificationSeverity severity, string message, bool suppress, string tag, bool expiresOnReboot)
        {
            return new ToastSettings
                   {
                       Type = type,
                       Message = message,
                       Severity = severity,
                       SuppressPopup = suppress,
                       Tag = tag,
                       ExpiresOnReboot = expiresOnReboot
                   };
        }
    }
}
