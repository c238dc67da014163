/*
 * Registers named actions, synchronous or asynchronous, against key binds and keeps the configured
 * actions keyed by Guid. It can start, stop, restart, update a single bind and reload bindings
 * from a map of action id to key bind. OnActionsLoaded signals when the actions have loaded.
 */
using TorneTor.Service.HotKeys;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service
{
    public interface IHotKeyService : IDisposable
    {
        Dictionary<Guid, HotKeyConfiguration> ConfiguredHotKeyActions { get; }

        bool IsRunning { get; }

        event Action OnActionsLoaded;

        void Start();

        void Stop();

        Task StopAndWaitStoppedAsync(CancellationToken cToken);

        Task RestartAsync(CancellationToken cToken);

        /// <summary>
        /// This overload takes a plain Action; the next one takes a function that receives a
        /// cancellation token and returns a task.
        /// </summary>
        void RegisterAction(string name, KeyBind keyBind, Action hotKeyAction);

        void RegisterAction(string name, KeyBind keyBind, Func<CancellationToken, Task> asyncHotKeyAction);

        bool UpdateKeyBind(Guid actionId, KeyBind keyBind);

        Task ReloadKeyBindingsAsync(Dictionary<Guid, KeyBind> keyBindings, CancellationToken cToken);
    }
}
