using System.Text;
using TorneTor.CloudFileSystem.Extensions;
using Windows.Storage.Provider;

namespace TorneTor.CloudFileSystem;

/// <summary>
/// A set of WinRT policy options that specify certain sync root behaviors that the sync engine uses to manage its content.
/// </summary>
/// <param name="HardlinkPolicy">A value of the StorageProviderHardlinkPolicy enum that specifies whether the sync engine allows files in a sync root folder to have backing files that are ntfs hardlinks to files in other locations.</param>
/// <param name="HydrationPolicy">A value of the StorageProviderHydrationPolicy enum that specifies when and how the sync engine hydrates the sync root.</param>
/// <param name="HydrationPolicyModifier">A value of the StorageProviderHydrationPolicyModifier enum that specifies modifiers to the sync root's hydration policy.</param>
/// <param name="InSyncPolicy">A value of the StorageProviderInSyncPolicy enum that specifies the in-sync policy for a file.</param>
/// <param name="PopulationPolicy">A value of the StorageProviderPopulationPolicy enum that specifies when and how the sync root will be populated.</param>
public readonly record struct CloudProviderPolicyWinRTFlags(
    StorageProviderHardlinkPolicy HardlinkPolicy,
    StorageProviderHydrationPolicy HydrationPolicy,
    StorageProviderHydrationPolicyModifier HydrationPolicyModifier,
    StorageProviderInSyncPolicy InSyncPolicy,
    StorageProviderPopulationPolicy PopulationPolicy)
{
    /// <summary>
    /// Creates instance of <see cref="CloudProviderPolicyWinRTFlags"/> with the helpers from
    /// [PolicyConversionExtensions](xref:TorneTor.CloudFileSystem.Extensions.PolicyConversionExtensions).
    /// </summary>
    public static CloudProviderPolicyWinRTFlags FromWin32Policies(CloudProviderPolicyFlags win32Policies)
    {
        // Arguments follow the positional parameter order. HydrationPolicyPrimary feeds the
        // HydrationPolicy slot, because the WinRT type has no "Primary" suffix.
        return new CloudProviderPolicyWinRTFlags(
            win32Policies.HardlinkPolicy.ToWinRT(),
            win32Policies.HydrationPolicyPrimary.ToWinRT(),
            win32Policies.HydrationPolicyModifier.ToWinRT(),
            win32Policies.InSyncPolicy.ToWinRT(),
            win32Policies.PopulationPolicy.ToWinRT());
    }

    /// <summary>
    /// Keeps the record-style format, e.g. "CloudProviderPolicyWinRTFlags { HardlinkPolicy = ...,
    /// ... }".
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append($"{nameof(CloudProviderPolicyWinRTFlags)}");
        builder.Append(" { ");
        // PrintMembers always returns true, so the trailing space before '}' is always written.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Enum values are printed by name, or as a number when no name matches. Always returns true.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("HardlinkPolicy = ");
        builder.Append(HardlinkPolicy.ToString());
        builder.Append(", HydrationPolicy = ");
        builder.Append(HydrationPolicy.ToString());
        builder.Append(", HydrationPolicyModifier = ");
        builder.Append(HydrationPolicyModifier.ToString());
        builder.Append(", InSyncPolicy = ");
        builder.Append(InSyncPolicy.ToString());
        builder.Append(", PopulationPolicy = ");
        builder.Append(PopulationPolicy.ToString());
        return true;
    }
}
