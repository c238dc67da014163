/*
 * Converts Cloud Files sync-root policy values from Vanara's CldApi into their
 * Windows.Storage.Provider counterparts. Bitmask policies (hardlink, hydration modifier, in-sync)
 * are split by GetSetFlags into single set bits. Each bit is mapped by a matching
 * SingleFlagToWinRT overload and OR-ed into a result that starts at zero. Single-value policies
 * (hydration primary, population primary) are mapped directly by a switch. Any bit or value
 * without a mapping throws ArgumentOutOfRangeException, so a conversion either maps every set bit
 * or produces no result at all.
 */
using System;
using System.Collections.Generic;
using Vanara.PInvoke;

namespace TorneTor.CloudFileSystem.Extensions
{
    /// <summary>
    /// Converts CF_* sync-root policy types to their WinRT equivalents.
    /// </summary>
    public static class PolicyConversionExtensions
    {
        /// <summary>
        /// Number of bit positions GetSetFlags tests; it equals the width of uint, so every bit of
        /// the widened policy value is examined.
        /// </summary>
        private const int FLAG_BIT_COUNT = 32;

        // =========================================================
        //  CF  →  WinRT
        // =========================================================
        #region CF to WinRT
        public static Windows.Storage.Provider.StorageProviderHardlinkPolicy ToWinRT(
            this CldApi.CF_HARDLINK_POLICY policy)
        {
            // Start from the empty flag set; a policy with no bits set skips the loop and returns
            // 0 rather than throwing.
            var result = (Windows.Storage.Provider.StorageProviderHardlinkPolicy)0;
            // Only CF_HARDLINK_POLICY_ALLOWED has a mapping, so a value carrying any other set bit
            // throws on that bit even if ALLOWED is also set.
            foreach (uint flag in GetSetFlags((uint)policy))
                result |= SingleFlagToWinRT((CldApi.CF_HARDLINK_POLICY)flag);
            // Holds the OR of every mapped bit; for ALLOWED alone this is
            // StorageProviderHardlinkPolicy.Allowed.
            return result;
        }

        /// <summary>
        /// CF_HYDRATION_POLICY_PRIMARY is a single value, not a bitmask.
        /// Maps by name: every value has a corresponding WinRT member of the same name.
        /// </summary>
        public static Windows.Storage.Provider.StorageProviderHydrationPolicy ToWinRT(
            this CldApi.CF_HYDRATION_POLICY_PRIMARY policy) => policy switch
            {
                CldApi.CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_PARTIAL =>
                    Windows.Storage.Provider.StorageProviderHydrationPolicy.Partial,
                CldApi.CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_PROGRESSIVE =>
                    Windows.Storage.Provider.StorageProviderHydrationPolicy.Progressive,
                CldApi.CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_FULL =>
                    Windows.Storage.Provider.StorageProviderHydrationPolicy.Full,
                CldApi.CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_ALWAYS_FULL =>
                    Windows.Storage.Provider.StorageProviderHydrationPolicy.AlwaysFull,
                _ => throw new ArgumentOutOfRangeException(nameof(policy),
                         policy, "No WinRT equivalent for CF_HYDRATION_POLICY_PRIMARY")
            };

        /// <summary>
        /// Multi-flag hydration modifiers, mapped flag by flag.
        /// </summary>
        public static Windows.Storage.Provider.StorageProviderHydrationPolicyModifier ToWinRT(
            this CldApi.CF_HYDRATION_POLICY_MODIFIER policy)
        {
            // Same accumulate-by-OR pattern as the hardlink overload; a modifier of zero yields an
            // empty modifier set.
            var result = (Windows.Storage.Provider.StorageProviderHydrationPolicyModifier)0;
            foreach (uint flag in GetSetFlags((uint)policy))
                result |= SingleFlagToWinRT((CldApi.CF_HYDRATION_POLICY_MODIFIER)(ushort)flag);
            return result;
        }

        /// <summary>
        /// Multi-flag in-sync policy, mapped flag by flag.
        /// </summary>
        public static Windows.Storage.Provider.StorageProviderInSyncPolicy ToWinRT(
            this CldApi.CF_INSYNC_POLICY policy)
        {
            // Empty in-sync policy gives 0; the loop below adds one WinRT flag per set bit.
            var result = (Windows.Storage.Provider.StorageProviderInSyncPolicy)0;
            // Example: TRACK_FILE_CREATION_TIME | TRACK_FILE_LAST_WRITE_TIME yields two single
            // bits, which map to FileCreationTime and FileLastWriteTime and are combined into one
            // result.
            foreach (uint flag in GetSetFlags((uint)policy))
                result |= SingleFlagToWinRT((CldApi.CF_INSYNC_POLICY)flag);
            return result;
        }

        /// <summary>
        /// Only FULL and ALWAYS_FULL have WinRT equivalents.
        /// </summary>
        public static Windows.Storage.Provider.StorageProviderPopulationPolicy ToWinRT(
            this CldApi.CF_POPULATION_POLICY_PRIMARY policy) => policy switch
            {
                CldApi.CF_POPULATION_POLICY_PRIMARY.CF_POPULATION_POLICY_FULL =>
                    Windows.Storage.Provider.StorageProviderPopulationPolicy.Full,
                CldApi.CF_POPULATION_POLICY_PRIMARY.CF_POPULATION_POLICY_ALWAYS_FULL =>
                    Windows.Storage.Provider.StorageProviderPopulationPolicy.AlwaysFull,
                _ => throw new ArgumentOutOfRangeException(nameof(policy),
                         policy, "No WinRT equivalent for CF_POPULATION_POLICY_PRIMARY")
            };
        #endregion

        // =========================================================
        //  Per-flag mappers (implementation details)
        // =========================================================
        #region Helpers
        private static Windows.Storage.Provider.StorageProviderHardlinkPolicy SingleFlagToWinRT(
            CldApi.CF_HARDLINK_POLICY flag)
        {
            // Only reached with a single nonzero bit from GetSetFlags, so zero never arrives here;
            // ALLOWED is the one bit accepted.
            if (flag == CldApi.CF_HARDLINK_POLICY.CF_HARDLINK_POLICY_ALLOWED)
                return Windows.Storage.Provider.StorageProviderHardlinkPolicy.Allowed;
            // Any other hardlink bit has no counterpart, so the whole conversion fails here.
            throw new ArgumentOutOfRangeException(nameof(flag), flag, "No WinRT equivalent for CF_HARDLINK_POLICY");
        }

        /// <summary>
        /// Receives one bit at a time, so each arm matches exactly one modifier and a combined
        /// value cannot reach the switch.
        /// </summary>
        private static Windows.Storage.Provider.StorageProviderHydrationPolicyModifier SingleFlagToWinRT(
            CldApi.CF_HYDRATION_POLICY_MODIFIER flag) => flag switch
            {
                CldApi.CF_HYDRATION_POLICY_MODIFIER.CF_HYDRATION_POLICY_MODIFIER_VALIDATION_REQUIRED =>
                    Windows.Storage.Provider.StorageProviderHydrationPolicyModifier.ValidationRequired,
                CldApi.CF_HYDRATION_POLICY_MODIFIER.CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED =>
                    Windows.Storage.Provider.StorageProviderHydrationPolicyModifier.AutoDehydrationAllowed,
                CldApi.CF_HYDRATION_POLICY_MODIFIER.CF_HYDRATION_POLICY_MODIFIER_STREAMING_ALLOWED =>
                    Windows.Storage.Provider.StorageProviderHydrationPolicyModifier.StreamingAllowed,
                _ => throw new ArgumentOutOfRangeException(nameof(flag), flag, "No WinRT equivalent for CF_HYDRATION_POLICY_MODIFIER")
            };

        /// <summary>
        /// Maps each of the eleven tracked in-sync flags to its WinRT member; because input is
        /// split into single bits, only single-bit members can match, and anything else throws.
        /// </summary>
        private static Windows.Storage.Provider.StorageProviderInSyncPolicy SingleFlagToWinRT(
            CldApi.CF_INSYNC_POLICY flag) => flag switch
            {
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_FILE_CREATION_TIME =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.FileCreationTime,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_FILE_READONLY_ATTRIBUTE =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.FileReadOnlyAttribute,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_FILE_HIDDEN_ATTRIBUTE =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.FileHiddenAttribute,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_FILE_SYSTEM_ATTRIBUTE =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.FileSystemAttribute,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_FILE_LAST_WRITE_TIME =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.FileLastWriteTime,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_DIRECTORY_CREATION_TIME =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.DirectoryCreationTime,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_DIRECTORY_READONLY_ATTRIBUTE =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.DirectoryReadOnlyAttribute,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_DIRECTORY_HIDDEN_ATTRIBUTE =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.DirectoryHiddenAttribute,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_DIRECTORY_SYSTEM_ATTRIBUTE =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.DirectorySystemAttribute,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_DIRECTORY_LAST_WRITE_TIME =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.DirectoryLastWriteTime,
                CldApi.CF_INSYNC_POLICY.CF_INSYNC_POLICY_PRESERVE_INSYNC_FOR_SYNC_ENGINE =>
                    Windows.Storage.Provider.StorageProviderInSyncPolicy.PreserveInsyncForSyncEngine,
                _ => throw new ArgumentOutOfRangeException(nameof(flag), flag, "No WinRT equivalent for CF_INSYNC_POLICY"),
            };

        /// <summary>
        /// Yields each set bit of the value as a single flag, walking all 32 bit positions.
        /// Flags without a mapping surface as ArgumentOutOfRangeException at the
        /// SingleFlagToWinRT step.
        /// </summary>
        private static IEnumerable<uint> GetSetFlags(uint value)
        {
            // Scans from bit 0 upward, so flags are yielded in ascending order; the order has no
            // effect on the OR-ed result.
            for (int bit = 0; bit < FLAG_BIT_COUNT; bit++)
            {
                // Mask for the current position; for bit 3 this is 8.
                uint candidate = 1u << bit;
                // Example: a value of 5 (binary 101) yields 1 and then 4, and a value of 0 yields
                // nothing.
                if ((value & candidate) != 0)
                    yield return candidate;
            }
        }
        #endregion
    }
}
