/*
 * View model for one row of the hotkey settings list, holding an action's name and its current key
 * bind. Load must run first: it stores the owning list and the configuration, which the revert
 * logic and the visibility properties read. The change command opens a capture dialog, checks the
 * chosen bind against the list for another owner and against the common key binds for a warning,
 * and only then assigns it. Clear and revert just set the bind to none or to the configured
 * default, and every change to the bind refreshes the text and both button visibilities.
 */
using TorneTor.Localization.Features.UI.KeyConfiguration;
using TorneTor.Notification;
using TorneTor.Resource.Settings;
using TorneTor.Service;
using TorneTor.Service.HotKeys;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;
using static Vanara.PInvoke.User32;

namespace TorneTor.Tray.Controls.Model
{
    public partial class KeyConfigurationEntry : ObservableObject
    {
        [ObservableProperty]
        private string _name;

        /// <summary>
        /// A change here raises notifications for the display text and both button visibilities, so
        /// the view refreshes them together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(KeyBindText), nameof(IsClearButtonVisible), nameof(IsRevertButtonVisible))]
        private KeyBind _keyBind;

        /// <summary>
        /// Set by Load; used to find an entry that already holds a newly chosen bind.
        /// </summary>
        private IKeyConfigurationListViewModel _listViewModel;
        private readonly ISettingsResource _settingsResource;
        private readonly ICommonKeyBindsResource _commonKeyBinds;
        /// <summary>
        /// Set by Load; IsRevertButtonVisible and the revert command read its default bind, so both
        /// rely on Load having run.
        /// </summary>
        private HotKeyConfiguration _hotKeyConfiguration;

        /// <summary>
        /// Passed to the capture dialog: Delete as the clear key, Return and Escape as the confirm
        /// keys.
        /// </summary>
        private readonly VK[] _clearKeys = { VK.VK_DELETE };
        private readonly VK[] _confirmKeys = { VK.VK_RETURN, VK.VK_ESCAPE };

        public KeyConfigurationEntry(ISettingsResource settingsResource, ICommonKeyBindsResource commonKeyBinds)
        {
            _settingsResource = settingsResource;
            _commonKeyBinds = commonKeyBinds;
        }

        public string KeyBindText => KeyBind.ToDisplayString();

        public bool IsClearButtonVisible => KeyBind != KeyBind.None;

        /// <summary>
        /// Shown only when a default exists and the current bind differs from it; with a default of
        /// none it stays hidden whatever the bind is.
        /// </summary>
        public bool IsRevertButtonVisible => _hotKeyConfiguration.DefaultKeyBind != KeyBind.None && KeyBind != _hotKeyConfiguration.DefaultKeyBind;


        public Guid ActionId { get; private set; }


        /// <summary>
        /// Assigning KeyBind here also raises its change notifications, so the row shows the
        /// configured bind right away.
        /// </summary>
        public void Load(IKeyConfigurationListViewModel listViewModel, HotKeyConfiguration configuration)
        {
            _listViewModel = listViewModel;

            _hotKeyConfiguration = configuration;

            ActionId = _hotKeyConfiguration.ActionId;
            Name = _hotKeyConfiguration.Name;
            KeyBind = _hotKeyConfiguration.KeyBind;
        }

        public KeyBindSetting ToKeyBindSetting()
        {
            return new KeyBindSetting(ActionId, KeyBind);
        }

        private void HandleDuplicateKeyBind(KeyConfigurationEntry existingKeyBind)
        {
            // Asks whether to take the bind away from the entry that already holds it.
            var dialogResult = Notifications.ShowQuestionWindow?.Invoke(
                KeyConfigurationMessages.AlreadyAssignedTitle,
                KeyConfigurationMessages.AlreadyAssignedMessage,
                string.Format(KeyConfigurationMessages.AlreadyAssignedDescription, existingKeyBind.Name),
                false);

            // Only on confirmation is the other entry cleared; the caller assigns the new bind
            // either way.
            if (dialogResult.UserConfirmed)
            {
                existingKeyBind.KeyBind = KeyBind.None;
            }
        }

        private void HandleCommonKeyBind(CommonKeyBind commonKeyBind)
        {
            // Returns early once the user has opted out of this warning.
            if (_settingsResource.DontShowCommonKeyBindWarning)
            {
                return;
            }

            var dialogResult = Notifications.ShowNotificationDialog?.Invoke(
                NotificationSeverity.WARNING,
                KeyConfigurationMessages.CommonKeyBindWarningTitle,
                string.Format(KeyConfigurationMessages.CommonKeyBindWarningMessage, commonKeyBind.Description),
                true,
                Localization.Messages.DontShowAgain);

            // Stores the dialog's state selection, so choosing it suppresses all later warnings.
            _settingsResource.DontShowCommonKeyBindWarning = dialogResult.UserStateSelection;
        }

        [RelayCommand]
        private void OnChangeButtonClick()
        {
            // Critical common binds are passed as forbidden binds, so the capture dialog receives
            // them before any choice is made.
            var restrictedKeyBinds = _commonKeyBinds
                .GetKeyBindsByLevel(KeyBindWarningLevel.CRITICAL)
                .Select(o => o.KeyBinding)
                .ToArray();

            var dialogResult = Notifications.ShowKeyConfigWindow?.Invoke(
                KeyConfigurationMessages.KeyConfigWindowTitle,
                string.Format(KeyConfigurationMessages.KeyConfigWindowMessage, Name),
                KeyBind,
                _clearKeys,
                _confirmKeys,
                restrictedKeyBinds);

            // A cancelled dialog leaves the bind untouched.
            if (dialogResult.UserConfirmed == false)
                return;

            // Choosing the current bind again returns before any duplicate or warning dialog.
            if (KeyBind == dialogResult.KeyBind)
                return;

            // A non-null result means an entry already holds the chosen bind.
            KeyConfigurationEntry existingKeyBind = _listViewModel.GetEntryForKeyBind(dialogResult.KeyBind);
            if (existingKeyBind != null)
            {
                HandleDuplicateKeyBind(existingKeyBind);
            }

            // Common binds that are not forbidden only trigger a warning; the assignment below
            // still happens.
            CommonKeyBind commonKeyBind = _commonKeyBinds.GetCommonKeyBind(dialogResult.KeyBind);
            if (commonKeyBind.IsValid)
            {
                HandleCommonKeyBind(commonKeyBind);
            }

            // Assigned last, after both checks; for example, if entry A holds bind X and B picks
            // X, B first offers to clear A and then takes X.
            KeyBind = dialogResult.KeyBind;
        }

        [RelayCommand]
        private void OnRevertButtonClick()
        {
            // If the default is none, this clears the bind, just as the clear command does.
            KeyBind = _hotKeyConfiguration.DefaultKeyBind;
        }

        [RelayCommand]
        private void OnClearButtonClick()
        {
            KeyBind = KeyBind.None;
        }
    }
}
