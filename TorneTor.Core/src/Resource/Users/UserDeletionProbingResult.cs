/*
 * Holds the result of probing a user for deletion along with its op locks; Dispose releases those
 * locks, and HasOrphans is false when OrphanedFiles is null or empty.
 */
using System;
using System.Collections.Generic;
using TorneTor.FileSystem.Util;

namespace TorneTor.Resource.Users {
  public sealed record UserDeletionProbingResult(bool CanDelete, string UserId, string TenantId, string[] UserDataDirectories, OpLockCollection OpLocks, string TenantPath) : IDisposable {
    public bool HasOrphans => OrphanedFiles?.Count > 0;

    public IList<string> OrphanedFiles { get; set; }

    public IList<string> LockedFiles { get; set; }

    public string UserIntermediateSyncDirectory { get; set; }

    public void Dispose () {
      OpLocks?.Dispose();
    }
  }
}
