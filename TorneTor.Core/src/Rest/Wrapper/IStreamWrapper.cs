using System.IO;

namespace TorneTor.Rest.Wrapper
{
    /// <summary>
    /// Wraps the streams of downloads and uploads, e.g. to limit their rate.
    /// </summary>
    public interface IStreamWrapper
    {
        Stream WrapDownloadStream(Stream stream);

        Stream WrapUploadStream(Stream stream);
    }
}
