namespace TorneTor.Rest.Clients.PublicLink;

/// <summary>
/// A public link of a document, folder or collection: a download link, or an upload link into a
/// folder or collection.
/// </summary>
public class Link
{
    public string Id { get; set; }

    /// <summary>
    /// The address to hand out; it needs no sign-in.
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// "download" or "upload".
    /// </summary>
    public string Type { get; set; }

    public bool HasPassword { get; set; }

    public DateTime? ExpiryDate { get; set; }

    public int? DownloadLimit { get; set; }

    public int Downloads { get; set; }

    /// <summary>
    /// How often a folder's or collection's link was opened.
    /// </summary>
    public int Views { get; set; }
}

/// <summary>
/// Who may use a link: password, expiry date and download limit, each optional unless the
/// tenant's link settings demand it.
/// </summary>
public class LinkAccessControl
{
    public string Password { get; set; }

    public DateTime? ExpiryDate { get; set; }

    public int? DownloadLimit { get; set; }
}
