using TorneTor.Model.Tenant;
using TorneTor.Utils;

namespace TorneTor.Persistence.Tenant;

public class Tenant : ITenantBaseData
{
    public string Id { get; init; }
    public string Name { get; set; }
    public string Status { get; init; }
    public bool Expired { get; set; }

    public string LogName => $"'{Obfuscator.Path(Name)}' ({Id})";
}
