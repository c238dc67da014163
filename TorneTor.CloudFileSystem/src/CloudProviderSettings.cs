using System.Runtime.InteropServices;
using System.Text;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFileSystem;

/// <summary>
/// Represents registration settings for a cloud provider, encapsulating properties necessary for configuration and
/// registration with the CloudAPI.
/// </summary>
/// <remarks>An object of <c>CloudProviderSettings</c> may be reused to register multiple client applications. The
/// <c>SyncDir</c> property is the only feature which needs to remain unique.</remarks>
/// <param name="SyncDir">The directory path where files will be synchronized.</param>
/// <param name="ProviderDisplayName">The display name of the provider.</param>
/// <param name="IconResourcePath">The path to the resource for the provider's icon.</param>
/// <param name="ProviderID">It MUST be a GUID provided by apps. It's not OK to use a random GUID for each session, for example. Providers
/// need to use a GUID that is consistent but is also unique for every SyncRoot.</param>
/// <param name="ProviderName">The name of the provider.</param>
/// <param name="ProviderVersion">The version of the provider.</param>
/// <param name="SyncRootID">The identifier for the sync root.</param>
/// <param name="AllowPinning">Indicates whether pinning is allowed.</param>
/// <param name="RegisterViaWinRT">Indicates whether registration should be done via WinRT.</param>
/// <param name="ForceReRegisterShell">Forces re-registration for the shell.</param>
/// <param name="RegisterWithSearchIndexer">Indicates whether to register with the search index.</param>
/// <param name="RegisterFlags">Specifies registration flags for Cloud Provider operations.</param>
/// <param name="PolicyFlags">Specifies policy flags that apply to the Cloud Filter's sync root (i.e. hydration policy,
/// population policy, hardlink policy).</param>
/// <param name="RecycleBinUri">An optional URI for the recycle bin.</param>
public readonly record struct CloudProviderSettings(string SyncDir, string ProviderDisplayName,
        string IconResourcePath, Guid ProviderID, string ProviderName, Version ProviderVersion, string SyncRootID,
        bool AllowPinning, bool RegisterViaWinRT, bool ForceReRegisterShell, bool RegisterWithSearchIndexer,
        CF_REGISTER_FLAGS RegisterFlags, CloudProviderPolicyFlags PolicyFlags, string RecycleBinUri)
{
    /// <inheritdoc cref="CloudProviderSettings(string, string, string, Guid, string, Version, string, bool, bool, bool, bool, CF_REGISTER_FLAGS, CloudProviderPolicyFlags, string)"/>
    public CF_SYNC_REGISTRATION GetRegistrationStruct()
    {
        // StructSize lets the native side check which layout it was given. ProviderVersion must
        // not be null, since ToString is called on it, so default(CloudProviderSettings) throws
        // here. Example: new Version(1, 2) becomes "1.2".
        return new CF_SYNC_REGISTRATION
        {
            StructSize = (uint)Marshal.SizeOf<CF_SYNC_REGISTRATION>(),
            ProviderId = ProviderID,
            ProviderName = ProviderName,
            ProviderVersion = ProviderVersion.ToString()
        };
    }

    /// <inheritdoc cref="CloudProviderSettings(string, string, string, Guid, string, Version, string, bool, bool, bool, bool, CF_REGISTER_FLAGS, CloudProviderPolicyFlags, string)"/>
    public CF_SYNC_POLICIES GetPolicyStruct()
    {
        // StructSize is set first so the struct carries its own size even when only some fields
        // are filled.
        var policies = new CF_SYNC_POLICIES { StructSize = (uint)Marshal.SizeOf<CF_SYNC_POLICIES>() };
        policies.Hydration.Modifier = PolicyFlags.HydrationPolicyModifier;
        policies.Hydration.Primary = PolicyFlags.HydrationPolicyPrimary;
        policies.HardLink = PolicyFlags.HardlinkPolicy;
        policies.InSync = PolicyFlags.InSyncPolicy;
        // PolicyFlags only has a primary population policy, so the modifier is always left at its
        // default.
        policies.Population.Modifier = default;
        policies.Population.Primary = PolicyFlags.PopulationPolicy;
        return policies;
    }

    /// <inheritdoc cref="CloudProviderSettings(string, string, string, Guid, string, Version, string, bool, bool, bool, bool, CF_REGISTER_FLAGS, CloudProviderPolicyFlags, string)"/>
    public CloudProviderPolicyWinRTFlags GetWinRTPolicies()
    {
        // The WinRT policies are always derived from PolicyFlags, so the Win32 and WinRT forms
        // cannot drift apart.
        return CloudProviderPolicyWinRTFlags.FromWin32Policies(PolicyFlags);
    }

    /// <summary>
    /// Replaces the compiler-generated record text with the same shape, e.g. "CloudProviderSettings
    /// { SyncDir = C:\Sync, ... }".
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append($"{nameof(CloudProviderSettings)}");
        builder.Append(" { ");
        // PrintMembers always writes at least one member, so the space before the closing brace is
        // always added.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Fields are written in constructor order. Null strings and a null ProviderVersion add nothing
    /// after their label, so printing never throws. Always returns true.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("SyncDir = ");
        builder.Append(SyncDir);
        builder.Append(", ProviderDisplayName = ");
        builder.Append(ProviderDisplayName);
        builder.Append(", IconResourcePath = ");
        builder.Append(IconResourcePath);
        builder.Append(", ProviderID = ");
        builder.Append(ProviderID.ToString());
        builder.Append(", ProviderName = ");
        builder.Append(ProviderName);
        builder.Append(", ProviderVersion = ");
        builder.Append(ProviderVersion);
        builder.Append(", SyncRootID = ");
        builder.Append(SyncRootID);
        builder.Append(", AllowPinning = ");
        builder.Append(AllowPinning.ToString());
        builder.Append(", RegisterViaWinRT = ");
        builder.Append(RegisterViaWinRT.ToString());
        builder.Append(", ForceReRegisterShell = ");
        builder.Append(ForceReRegisterShell.ToString());
        builder.Append(", RegisterWithSearchIndexer = ");
        builder.Append(RegisterWithSearchIndexer.ToString());
        builder.Append(", RegisterFlags = ");
        builder.Append(RegisterFlags.ToString());
        builder.Append(", PolicyFlags = ");
        builder.Append(PolicyFlags.ToString());
        builder.Append(", RecycleBinUri = ");
        builder.Append(RecycleBinUri);
        return true;
    }
}
