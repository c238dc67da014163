namespace TorneTor.Persistence.Db.Update.Scripts
{
    /// <summary>
    /// Values of the Registry.FileType column before DB version 18, read by the update scripts.
    /// They are the values RegistryType still uses for folders and links.
    /// </summary>
    public enum RegistryFileType
    {
        Directory = 2,
        HtmlShortcut = 3
    }
}
