using System;

namespace TorneTor.Service.Transfer
{
    /// <summary>
    /// A transfer stopped because it was canceled, by its caller or through its registry entry.
    /// </summary>
    [Serializable()]
    class FileTransferCanceledException : OperationCanceledException
    {
        public FileTransferCanceledException()
            : base("The file transfer has been canceled."){}
    }
}
