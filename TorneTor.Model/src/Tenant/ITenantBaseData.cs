/*
 * Tenant entity data; it adds nothing to IRemoteLocationData.
 */
namespace TorneTor.Model.Tenant;

public interface ITenantBaseData : IRemoteLocationData
{
}
