using TorneTor.Rest.Clients.Tenant;

namespace TorneTor.Resource.Tenants
{
    /// <summary>
    ///     Represents TenantResponse received from the server
    /// </summary>
    /// <param name="DefaultTenantId">The default tenant for the provided input</param>
    /// <param name="Tenants">An array of tenant data</param>
    public readonly record struct TenantResponse(string DefaultTenantId, TenantData[] Tenants);
}
