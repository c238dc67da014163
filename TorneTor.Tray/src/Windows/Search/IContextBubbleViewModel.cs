/*
 * A disposable holder of a registry-entry search scope tied to a user id, with calls to load,
 * read, update and clear that scope.
 */
using System;

using TorneTor.Persistence.Registry;

namespace TorneTor.Tray.Windows.Search
{
    public interface IContextBubbleViewModel : IDisposable
    {
        bool HasScope { get; }

        string UserId { get; }

        void ClearScope();

        RegistryEntry GetScope();

        void Load(RegistryEntry scope);

        bool UpdateScope(RegistryEntry scope);
    }
}
