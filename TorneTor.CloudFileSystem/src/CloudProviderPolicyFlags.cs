namespace TorneTor.CloudFileSystem;

using Vanara.PInvoke;

using static Vanara.PInvoke.CldApi;

/// <summary>
///     Policies for which the Cloud Sync Engine owns and can set the value.
/// </summary>
public readonly record struct CloudProviderPolicyFlags(
    CF_HARDLINK_POLICY HardlinkPolicy,
    CF_HYDRATION_POLICY_PRIMARY HydrationPolicyPrimary,
    CF_HYDRATION_POLICY_MODIFIER HydrationPolicyModifier,
    CF_INSYNC_POLICY InSyncPolicy,
    CF_POPULATION_POLICY_PRIMARY PopulationPolicy);
