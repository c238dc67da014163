namespace TorneTor.Rest.Clients.Documents;

/// <summary>
/// A download whose body is still on the wire: read DataStream, then dispose, which closes the
/// connection.
/// </summary>
public sealed class DownloadRequest(long contentLength, Stream dataStream, params IDisposable[] owned) : IDisposable
{
    /// <summary>
    /// Bytes the server sends, i.e. from the requested offset to the end.
    /// </summary>
    public long ContentLength { get; } = contentLength;

    public Stream DataStream { get; } = dataStream;

    public void Dispose()
    {
        DataStream.Dispose();
        foreach (IDisposable disposable in owned)
        {
            disposable.Dispose();
        }
    }
}
