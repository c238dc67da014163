/*
 * Holds one file transfer entry for display, raising change notifications when its status or
 * last-modified time is set, and defining value equality over all six of its data properties. The
 * identity strings are fixed at creation through required init-only properties, while Status and
 * LastModified stay writable; Equals, the hash and both operators read the same fields, so they
 * agree with one another.
 */
using TorneTor.Persistence.FileTransfer;

using System;
using System.ComponentModel;

namespace TorneTor.Tray.Model
{
    internal class FileTransferItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public required string EntityId { get; init; }

        public required string FileName { get; init; }

        public required string FilePath { get; init; }

        public required string TenantName { get; init; }

        private FileTransferStatus _status;
        public FileTransferStatus Status
        {
            get => _status;
            // Raises PropertyChanged on every set, even when the new value equals the old one.
            set
            {
                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        private DateTime _lastModified;
        public DateTime LastModified
        {
            get => _lastModified;
            set
            {
                _lastModified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastModified)));
            }
        }

        public bool HasIcon => false;

        /// <summary>
        /// Mixes the same six fields that Equals compares, so equal items hash alike; since Status
        /// and LastModified are settable, the hash changes when they do, so an item should not be
        /// changed while it sits in a hashed collection.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;
            hash = ((hash * 7) + EntityId?.GetHashCode()) ?? 0;
            hash = ((hash * 7) + FileName?.GetHashCode()) ?? 0;
            hash = ((hash * 7) + FilePath?.GetHashCode()) ?? 0;
            hash = ((hash * 7) + TenantName?.GetHashCode()) ?? 0;
            hash = (hash * 7) + Status.GetHashCode();
            hash = (hash * 7) + LastModified.GetHashCode();
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var item = obj as FileTransferItem;
            return (EntityId == item.EntityId)
                && (FileName == item.FileName)
                && (TenantName == item.TenantName)
                && (FilePath == item.FilePath)
                && (Status == item.Status)
                && (LastModified == item.LastModified);
        }

        public static bool operator ==(FileTransferItem a, FileTransferItem b)
        {
            if (a is null)
            {
                return b is null;
            }

            return a.Equals(b);
        }

        public static bool operator !=(FileTransferItem a, FileTransferItem b) => !(a == b);
    }
}
