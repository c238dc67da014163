namespace TorneTor.Rest.Clients;

/// <summary>
/// A named on/off setting of a tenant or user, e.g. "document-deletion".
/// </summary>
public class SettingData
{
    public string Name { get; set; }

    public bool Enabled { get; set; }
}
