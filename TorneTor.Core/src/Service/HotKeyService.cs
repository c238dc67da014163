/*
 * Registers global hot keys with Windows and runs the matching actions when they are pressed.
 * Start launches a dedicated background thread whose Run method registers the hot keys, waits on
 * both the service token's wait handle and the thread's message queue, hands each WM_HOTKEY
 * message to its configuration, and unregisters everything on cancellation. Because RegisterHotKey
 * is called without a window, the messages are posted to that same thread, so registering,
 * receiving and unregistering all happen there. Actions come from RegisterAction calls before
 * Start and, once per instance, from attributed types, and binding changes restart the thread to
 * rebuild registrations.
 */
using System;
using System.Reflection;
using System.Threading;

using log4net;

using Ninject.Syntax;

using Vanara.PInvoke;

using TorneTor.Localization.Features.UI.KeyConfiguration;
using TorneTor.Resource.Settings;
using TorneTor.Service.HotKeys;
using TorneTor.Utils;


namespace TorneTor.Service {
    public sealed class HotKeyService : IHotKeyService {
        private readonly ILog _logger = LogManager.GetLogger(typeof(HotKeyService));

        /// <summary>
        /// Maps the Windows hot key ID passed to RegisterHotKey to its configuration; it exists
        /// only while the worker thread holds registrations and is rebuilt on every start.
        /// </summary>
        private Dictionary<int, HotKeyConfiguration>? _loadedHotKeyActions;

        private CancellationTokenSource? _serviceTokenSource;
        private Thread? _serviceThread;
        private CancellationToken _token;


        private const int SHUTDOWN_TIMEOUT_SECONDS = 5;
        public const int WAIT_MSG_INTERVAL_MS = 100;

        private const uint WAIT_OBJECT_0 = 0;
        private const uint WAIT_FAILED = uint.MaxValue;


        public bool IsRunning { get => _isRunning; }
        /// <summary>
        /// Written by the worker thread and polled from other threads in StopAndWaitStoppedAsync,
        /// hence volatile.
        /// </summary>
        private volatile bool _isRunning;

        public Dictionary<Guid, HotKeyConfiguration> ConfiguredHotKeyActions { get; } = [];

        private readonly IResolutionRoot _resolutionRoot;
        private bool _performedAssemblyActionLoad;


        public event Action? OnActionsLoaded;

        public HotKeyService(IResolutionRoot resolutionRoot) {
            _resolutionRoot = resolutionRoot;
        }


        public void Start() {
            if (_serviceTokenSource != null)
                throw new InvalidOperationException("Service already running");

            _logger.Debug("Starting hot key service...");
            _serviceTokenSource = new CancellationTokenSource();
            _token = _serviceTokenSource.Token;
            _serviceThread = new Thread(Run) {
                IsBackground = true,
                Name = "hotkey_service_worker"
            };
            _serviceThread.Start();
        }


        public void Stop() {
            if (_serviceTokenSource == null) {
                _logger.Debug("Service is not running. Won't stop.");
                return;
            }            
                
            _logger.Debug("Stopping hot key service...");
            _serviceTokenSource.CleanupSource();
            _serviceTokenSource = null;
            // Stop returns once the worker has ended or after five seconds, whichever comes first;
            // the thread may still be running when the join times out.
            _serviceThread?.Join(TimeSpan.FromSeconds(SHUTDOWN_TIMEOUT_SECONDS));
            _serviceThread = null;
        }


        public async Task StopAndWaitStoppedAsync(CancellationToken cToken) {
            Stop();

            // Covers a timed-out join: polls every 100 ms until the worker's Cleanup has cleared
            // _isRunning, while cancellation either ends the loop or makes Task.Delay throw.
            while (_isRunning && !cToken.IsCancellationRequested)
                await Task.Delay(WAIT_MSG_INTERVAL_MS, cToken);
        }


        public async Task RestartAsync(CancellationToken cToken) {
            await StopAndWaitStoppedAsync(cToken);
            Start();
        }

        /// <summary>
        /// Applies every binding first and restarts at most once, and only when at least one known
        /// action actually changed; the restart re-registers all hot keys with the new
        /// combinations.
        /// </summary>
        public Task ReloadKeyBindingsAsync(Dictionary<Guid, KeyBind> keyBindings, CancellationToken cToken) {
            bool reload = false;

            foreach (var (actionId, bind) in keyBindings) {
                if (UpdateKeyBind(actionId, bind))
                    reload = true;
            }

            if (reload)
                return RestartAsync(cToken);

            return Task.CompletedTask;
        }


        public void RegisterAction(string name, KeyBind keyBind, Action hotKeyAction) {
            // Registration is only accepted before Start because the worker thread takes its copy
            // of the configured actions when it registers them.
            if (_serviceTokenSource != null)
                throw new InvalidOperationException("Actions should be registered before starting the service");

            var actionId = Guid.NewGuid();
            ConfiguredHotKeyActions.TryAdd(actionId, new HotKeyConfiguration(actionId, name, keyBind, hotKeyAction));
        }


        public void RegisterAction(
            string name,
            KeyBind keyBind,
            Func<CancellationToken, Task> asyncHotKeyAction) {
            if (_serviceTokenSource != null)
                throw new InvalidOperationException("Actions should be registered before starting the service");

            var actionId = Guid.NewGuid();

            ConfiguredHotKeyActions.Add(actionId, new HotKeyConfiguration(actionId, name, keyBind, asyncHotKeyAction));
        }


        public bool UpdateKeyBind(Guid actionId, KeyBind keyBind) {
            if (!ConfiguredHotKeyActions.TryGetValue(actionId, out var configuration)) {
                _logger.Warn($"Attempt to update key binding for action with ID '{actionId}'. " +
                             $"No such action ID found in configured hot key configurations.");
                return false;
            }

            // KeyBind is a record struct, so this compares key and modifiers by value; an
            // unchanged binding reports false and causes no restart.
            if (configuration.KeyBind == keyBind)
                return false;

            configuration.KeyBind = keyBind;
            return true;
        }


        private void Run() {
            // Initialize runs on the worker thread, the thread that will receive the WM_HOTKEY
            // messages.
            Initialize();

            try {
                _isRunning = true;

                while (!_token.IsCancellationRequested) {
                    // Waits up to 100 ms for either the token's wait handle to be signalled or any
                    // input to arrive in this thread's queue; a timeout matches no case below and
                    // the loop simply checks the token again.
                    var dwRet = User32.MsgWaitForMultipleObjects(1,
                        [(HANDLE)_token.WaitHandle.SafeWaitHandle.DangerousGetHandle()], 
                        false, (uint)WAIT_MSG_INTERVAL_MS, User32.QS.QS_ALLINPUT);

                    _token.ThrowIfCancellationRequested();                        
                        
                    switch (dwRet) {
                        case WAIT_OBJECT_0:
                            // Index 0 is the token's handle, so its being signalled means
                            // cancellation.
                            throw new OperationCanceledException();
                        case WAIT_FAILED:
                            Win32Error.ThrowLastError();
                            break;
                        // One past the last handle index means a message is waiting in the queue.
                        case WAIT_OBJECT_0 + 1:
                            HandleMessageAvailable();
                            break;
                    }
                }
            }
            catch (OperationCanceledException) {
            }
            catch (Exception ex) {
                _logger.Error("Hot key service failed unexpectedly", ex);
            }
            finally {
                // Runs on cancellation and on failure, unregistering the hot keys from the thread
                // that registered them before clearing _isRunning.
                Cleanup();
            }
        }        
    

        private void Initialize() {
            RegisterHotkeys();
            _logger.Info($"Hotkey service started on thread {Thread.CurrentThread.ManagedThreadId}.");
        }


        private void Cleanup() {
            UnregisterHotkeys();
            _logger.Info("Hotkey service stopped.");

            _isRunning = false;
        }


        private void RegisterHotkeys() {
            LoadActionsFromAssembly();
            _loadedHotKeyActions = new Dictionary<int, HotKeyConfiguration>();

            // Hot key IDs are the array index plus one; unassigned or failed entries leave gaps,
            // e.g. with three actions where the second has no binding, IDs 1 and 3 are registered.
            // The IDs hold only for this run.
            var actionsToRegister = ConfiguredHotKeyActions.Values.ToArray();
            for (int i = 0; i < actionsToRegister.Length; i++) {
                if (!actionsToRegister[i].IsAssigned) {
                    _logger.Debug($"Skip registering hot key {actionsToRegister[i]}. No key combination assigned.");
                    continue;
                }

                if (!User32.RegisterHotKey(
                        HWND.NULL, i + 1,
                        actionsToRegister[i].KeyBind.Modifiers, (uint)actionsToRegister[i].KeyBind.Key)) {
                    var errorCode = Win32Error.GetLastError();
                    if (errorCode == Win32Error.ERROR_HOTKEY_ALREADY_REGISTERED) {
                        _logger.Warn($"Register hot key {actionsToRegister[i]} failed. The hotkey is already registered!");
                    }
                    else { 
                        _logger.Error($"Register hot key {actionsToRegister[i]} failed: {errorCode}");
                    }
                    // Ignore failed register and proceed with next one
                    continue;
                }

                _loadedHotKeyActions.Add(i + 1, actionsToRegister[i]);
                _logger.Debug($"Hot key {actionsToRegister[i]} registered");
            }

            // Raised on the worker thread after each registration pass, including every restart;
            // handler exceptions are only logged.
            NotifyActionsLoaded();
        }


        private void UnregisterHotkeys() {
            foreach (var (hotKeyId, hotKeyConfig) in _loadedHotKeyActions!) {
                _logger.Debug($"Unregistering hot key {hotKeyConfig} from thread {Thread.CurrentThread.ManagedThreadId}");
                if (!User32.UnregisterHotKey(HWND.NULL, hotKeyId)) {
                    var errorCode = Win32Error.GetLastError();
                    _logger.Warn($"Unregister hot key {hotKeyConfig} failed: {errorCode}");
                    // Ignore failure and proceed with next hot key
                }
            }

            _loadedHotKeyActions.Clear();
            _loadedHotKeyActions = null;
        }


        private void LoadActionsFromAssembly() {
            // Assembly actions are loaded once per service instance; restarts reuse them from
            // ConfiguredHotKeyActions.
            if (_performedAssemblyActionLoad)
                return;

            _performedAssemblyActionLoad = true;
            var actionTypesInAssembly = typeof(HotKeyActionAttribute).Assembly.GetTypes();
            var keyBindings = _resolutionRoot.SafeGet<ISettingsResource>().KeyBindings;

            foreach (var actionType in actionTypesInAssembly) {
                var actionAttribute = actionType.GetCustomAttribute<HotKeyActionAttribute>();
                if (actionAttribute == null)
                    continue;

                var actionId = new Guid(actionAttribute.Id);
                // The first action with a given ID wins; later types carrying the same ID, or an
                // ID already used by RegisterAction, are skipped.
                if (ConfiguredHotKeyActions.ContainsKey(actionId)) {
                    _logger.Warn($"Not loading hot key action '{actionAttribute.LocaleID}' ({actionId}). " +
                                 $"An action with the same ID was already loaded.");
                    continue;
                }

                var defaultKeyBind = new KeyBind(actionAttribute.DefaultKey, actionAttribute.DefaultModifiers);

                var actionName =
                    KeyConfigurationMessages.ResourceManager.GetString(actionAttribute.LocaleID) ??
                    actionAttribute.LocaleID;

                var hotKeyConfig = new HotKeyConfiguration(
                    actionId,
                    actionName,
                    LoadKeyBindFromSettings(keyBindings, actionId) ?? defaultKeyBind,
                    defaultKeyBind,
                    actionType,
                    _resolutionRoot);
                
                ConfiguredHotKeyActions.Add(actionId, hotKeyConfig);
            }
        }

        private KeyBind? LoadKeyBindFromSettings(KeyBindSetting[]? keyBindSettings, Guid actionId) {
            // Returns null when there are no settings or none for this action, so the caller uses
            // the attribute's default binding; with several entries the first one wins.
            var keyBindEntry = keyBindSettings?.FirstOrDefault(o => o.ActionId == actionId);

            return keyBindEntry?.KeyBind;
        }


        private void HandleMessageAvailable() {
            // The PM_QS_HOTKEY flag, QS_HOTKEY shifted into the high word, limits the peek to hot
            // key messages and PM_REMOVE takes the message off the queue; anything else returns
            // without handling.
            if (!User32.PeekMessage(out var msg, HWND.NULL,
                    User32.WindowMessage.WM_HOTKEY, User32.WindowMessage.WM_NULL,
                    User32.PM.PM_REMOVE | (User32.PM)((uint)User32.QS.QS_HOTKEY << 16)))
                return;

            if (msg.message != (uint)User32.WindowMessage.WM_HOTKEY)
                return;

            // For WM_HOTKEY, wParam carries the ID given to RegisterHotKey and lParam the
            // modifiers and key.
            var msgHotKeyId = (int)msg.wParam;
            OnHotKeyMessageReceived(msgHotKeyId, KeyBind.FromMsgLParam(msg.lParam));
        }


        private void OnHotKeyMessageReceived(int hotKeyId, KeyBind keyBind) {
            if (!_loadedHotKeyActions!.TryGetValue(hotKeyId, out var hotKeyConfig)) {
                _logger.Warn($"Received hot key '{keyBind}' ({hotKeyId}) which was not loaded. Ignoring hot key.");
                return;
            }

            _logger.Info($"Scheduling hot key action '{hotKeyConfig.Name}' ({keyBind}, ID: {hotKeyId})");

            try {
                // A press while the previous run of the same action is still executing is dropped,
                // not queued.
                if (hotKeyConfig.IsExecuting) {
                    _logger.Info($"Hot key action '{hotKeyConfig.Name}' is already executing. Ignoring hot key.");
                    return;
                }

                // The service token is passed on, so stopping the service cancels the token seen
                // by running asynchronous actions and keeps unstarted ones from starting.
                hotKeyConfig.Execute(_token);
            }
            catch (OperationCanceledException) {
            }
            catch (Exception ex) {
                _logger.Warn($"Failed to schedule hot key action '{hotKeyConfig.Name}'", ex);
            }
        }

        private void NotifyActionsLoaded() {
            try {
                OnActionsLoaded?.Invoke();
            }
            catch (Exception ex) {
                _logger.Warn("Failed to notify about actions loaded", ex);
            }
        }


        public void Dispose() {
            Stop();
        }
    }
}
