using System;
using System.Collections.Concurrent;
using System.Threading;
using TorneTor.Persistence.FileTransfer;
using log4net;

namespace TorneTor.Utils;

/// <summary>
/// Keeps a cancellation context for every running task that works on a registry entry, so other
/// work on that entry (e.g. deleting it) can cancel those tasks by the entry's registry id.
/// </summary>
public static class TaskManagementUtil
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(TaskManagementUtil));

    private static readonly ConcurrentDictionary<SyncCancellationContext, byte> _contexts = new();

    /// <summary>
    /// The context is registered until it is disposed.
    /// </summary>
    public static SyncCancellationContext CreateCancellationContext(string registryId, string userId, FileTransferDirection direction)
    {
        var context = new SyncCancellationContext(registryId, userId, direction);
        _contexts.TryAdd(context, 0);
        return context;
    }

    /// <summary>
    /// Cancels every running context of the given registry entry.
    /// </summary>
    public static void CancelRegistryId(string registryId)
    {
        foreach (var context in _contexts.Keys)
        {
            if (context.RegistryId == registryId)
            {
                _logger.DebugFormat("Canceling {0} task of registry entry '{1}'.", context.Direction, registryId);
                context.Cancel();
            }
        }
    }

    public sealed class SyncCancellationContext : IDisposable
    {
        private readonly CancellationTokenSource _tokenSource = new();
        private bool _disposed;

        public string RegistryId { get; }

        public string UserId { get; }

        public FileTransferDirection Direction { get; }

        public CancellationToken Token => _tokenSource.Token;

        internal SyncCancellationContext(string registryId, string userId, FileTransferDirection direction)
        {
            RegistryId = registryId;
            UserId = userId;
            Direction = direction;
        }

        internal void Cancel()
        {
            lock (_tokenSource)
            {
                if (!_disposed)
                {
                    _tokenSource.Cancel();
                }
            }
        }

        public void Dispose()
        {
            _contexts.TryRemove(this, out _);
            lock (_tokenSource)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _tokenSource.Dispose();
            }
        }
    }
}
