/*
 * Holds one hot key's identity, its current and default key binding, and the callback that runs
 * when it fires. The callback is given directly as a synchronous or cancellable asynchronous
 * delegate, or is built from an action type whose instance is resolved from the Ninject resolution
 * root on every execution. Execute takes the asynchronous path when an async callback exists,
 * otherwise the synchronous one, and starts it on the thread pool without waiting. IsExecuting
 * stays true from scheduling until the callback ends, so callers can skip overlapping runs.
 */
using Ninject.Syntax;

using TorneTor.Service.HotKeys;
using TorneTor.Utils;

namespace TorneTor.Service {
    public class HotKeyConfiguration {
        private const int ASYNC_ACTION_TIMEOUT_SECONDS = 5;

        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(HotKeyConfiguration));

        private Action? _hotKeyAction;
        private Func<CancellationToken, Task>? _onHotKeyAsync;
        private readonly Type _actionType;
        private readonly IResolutionRoot _resolutionRoot;

        public Guid ActionId { get; }
        public string Name { get; }

        public KeyBind KeyBind { get; set; }
        public KeyBind DefaultKeyBind { get; }

        public bool IsExecuting { get; private set; }
        /// <summary>
        /// A binding whose Key is zero, such as KeyBind.None, counts as unassigned.
        /// </summary>
        public bool IsAssigned => KeyBind.IsValid;


        private HotKeyConfiguration(Guid actionId, string name, KeyBind keyBind) {
            ActionId = actionId;
            Name = name;
            DefaultKeyBind = keyBind;
            KeyBind = keyBind;
        }

        public HotKeyConfiguration(
            Guid actionId, string name, KeyBind keyBind,
            Func<CancellationToken, Task> onHotKeyAsync) : this(actionId, name, keyBind) {
            _onHotKeyAsync = onHotKeyAsync;
        }

        public HotKeyConfiguration(
            Guid actionId, string name, KeyBind keyBind,
            Action hotKeyAction) : this(actionId, name, keyBind) {
            _hotKeyAction = hotKeyAction;
        }

        public HotKeyConfiguration(
            Guid actionId, string name, KeyBind keyBind, KeyBind defaultKeyBind, 
            Type actionType, IResolutionRoot resolutionRoot) : this(actionId, name, keyBind) {
            _actionType = actionType;
            _resolutionRoot = resolutionRoot;
            // Runs after the chained constructor has set DefaultKeyBind to keyBind, so the stored
            // default can differ from the current binding.
            DefaultKeyBind = defaultKeyBind;
            LoadCallbacksForType();
        }


        public override string ToString() => $"'{Name}' (ID: {ActionId} KeyBind: {KeyBind})";


        public void Execute(CancellationToken cToken) {
            if (_onHotKeyAsync != null) {
                ExecuteAsync(cToken);
                return;
            }

            ExecuteSync(cToken);
        }


        /// <summary>
        /// A HotKeyAction type fills the synchronous slot and a HotKeyAsyncAction type the
        /// asynchronous one; any other type makes the constructor throw ArgumentException.
        /// </summary>
        private void LoadCallbacksForType() {
            if (_actionType.IsAssignableTo(typeof(HotKeyAction))) {
                _hotKeyAction = () => {
                    var hotKeyAction = (HotKeyAction)_resolutionRoot.SafeGet(_actionType);
                    hotKeyAction.Execute();
                };
            }
            else if (_actionType.IsAssignableTo(typeof(HotKeyAsyncAction))) {
                _onHotKeyAsync = token => {
                    var hotKeyAction = (HotKeyAsyncAction)_resolutionRoot.SafeGet(_actionType);
                    // Hands the instance the binding current at execution time, so a rebinding
                    // made after construction is seen.
                    hotKeyAction.KeyBind = KeyBind;
                    return hotKeyAction.ExecuteAsync(token);
                };
            }
            else {
                throw new ArgumentException("_actionType is not a valid hot key action type. 'HotKeyAction' or 'HotKeyAsyncAction' expected.");
            }
        }


        private void ExecuteSync(CancellationToken cToken) {
            // Set before scheduling rather than inside the task, so a second hot key press right
            // after this call already sees the action as running.
            IsExecuting = true;

            Task.Run(
                () => {
                    try {
                        _hotKeyAction!.Invoke();
                    }
                    catch (Exception ex) {
                        _logger.Warn($"Error while executing hot key action '{Name}'", ex);
                    }
                    finally {
                        IsExecuting = false;
                    }
                },
                cToken);
        }


        private void ExecuteAsync(CancellationToken cToken) {
            IsExecuting = true;

            Task.Run(
                async () => {
                    using var actionTimeoutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(ASYNC_ACTION_TIMEOUT_SECONDS));
                    // The action is cancelled after five seconds or when the caller's token is
                    // cancelled, whichever comes first; either cancellation ends quietly without a
                    // log entry.
                    using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, actionTimeoutTokenSource.Token);

                    try {
                        await _onHotKeyAsync!(tokenSource.Token);
                    }
                    catch (OperationCanceledException) {
                    }
                    catch (Exception ex) {
                        _logger.Warn($"Error while executing hot key action '{Name}'", ex);
                    }
                    finally {
                        IsExecuting = false;
                    }
                },
                cToken);
        }
    }
}
