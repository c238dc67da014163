namespace TorneTor.Model.Update;

/// <summary>
/// The part of the update index that is given per culture: release notes and the bundle links per
/// architecture.
/// </summary>
public class LocalizedUpdateInfo
{
    public string ReleaseNotes { get; set; }

    public UpdateLink X64 { get; set; }

    public UpdateLink Arm64 { get; set; }
}
