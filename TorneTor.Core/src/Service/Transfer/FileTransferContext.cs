using System;
using TorneTor.Persistence.Registry;

namespace TorneTor.Service.Transfer
{
    /// <summary>
    /// What a transfer needs of the registry entry it moves: taken when the transfer starts, so
    /// the uploader and downloader work on one consistent copy.
    /// </summary>
    public class FileTransferContext
    {
        public string RegistryId { get; }

        public string UserId { get; }

        public string BackendId { get; }

        public string FilePath { get; }

        public string FileName { get; }

        public string Checksum { get; }

        /// <summary>
        /// Backend id of the collection the document lies in.
        /// </summary>
        public string Collection { get; }

        /// <summary>
        /// Registry id of the parent entry.
        /// </summary>
        public string Parent { get; }

        public DateTime? VersionDate { get; }

        public FileTransferContext(RegistryEntry entry)
        {
            RegistryId = entry.Id;
            UserId = entry.UserId;
            BackendId = entry.BackendId;
            FilePath = entry.FilePath;
            FileName = entry.FileName;
            Checksum = entry.Checksum;
            Collection = entry.CollectionId;
            Parent = entry.ParentId;
            VersionDate = entry.VersionDate;
        }
    }
}
