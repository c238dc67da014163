/*
 * Holds the local registry record for one synced item (tenant, collection, folder or document) and
 * derives its sync state. Stored values go through the tracker's SetValue, with names and paths
 * trimmed and dates relabelled as UTC. The boolean properties read the ChangeType and Status flag
 * sets. Static factories build entries either for items made on disk, taking collection, parent
 * and user from a parent entry, or for items reported by the backend, whose Status starts with
 * Detached plus flags from the cloud metadata.
 */
using System;
using System.IO;

using TorneTor.Model.ChangeTracking;
using TorneTor.Model.Folder;
using TorneTor.Model.Registry;
using TorneTor.Utils;
using RestSharp;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.FileSystem.Util;

namespace TorneTor.Persistence.Registry
{
    public class RegistryEntry : PropertyChangeTracker
    {
        private IconStatus _iconOverlayStatus;
        private string _entityId;
        private string _backendId;
        private long _version;
        private string _fileName;
        private string _displayName;
        private string _collectionId;
        private string _prevCollectionId;
        private string _prevFolderId;
        private string _parentId;
        private RegistryType _fileType;
        private RegistryChangeType _changeType;
        private string _checksum;
        private RegistryStatus _status;
        private DateTime _lastModified;
        private string _userId;
        private string _filePath;
        private DateTime? _versionDate;
        private DateTime? _uploadDate;
        /// <summary>
        /// Readonly because AccessDate has only an init accessor, so it can be given in an object
        /// initializer, as Clone does, and never changed afterwards.
        /// </summary>
        private readonly DateTime? _accessDate;
        private long _fileSize;
        private RegistryRight _right;
        private RightsShareTargetType _rightShareType;
        private string _rightTargetId;

        /// <summary>
        /// ChangeType goes through its setter, while the icon status is written straight to the
        /// field and so bypasses SetValue; Status and the other values keep their type defaults.
        /// </summary>
        public RegistryEntry()
        {
            ChangeType = RegistryChangeType.NONE;
            _iconOverlayStatus = IconStatus.OK;
        }

        /// <summary>
        /// Local key of the record; unlike the other stored values it is a plain auto-property and
        /// does not pass through SetValue.
        /// </summary>
        public string Id { get; set; }

        public string EntityId
        {
            get => _entityId;
            set => SetValue(nameof(EntityId), ref _entityId, value);
        }

        public string BackendId
        {
            get => _backendId;
            set => SetValue(nameof(BackendId), ref _backendId, value);
        }

        public long Version
        {
            get => _version;
            set => SetValue(nameof(Version), ref _version, value);
        }

        public string FileName
        {
            // Trimmed on both write and read, so ' a.txt ' is stored and returned as 'a.txt'.
            get => _fileName?.Trim();
            set => SetValue(nameof(FileName), ref _fileName, value?.Trim());
        }

        public string DisplayName
        {
            get => _displayName;
            // Trimmed on write only; the getter returns the stored value unchanged.
            set => SetValue(nameof(DisplayName), ref _displayName, value?.Trim());
        }

        public string CollectionId
        {
            get => _collectionId;
            set => SetValue(nameof(CollectionId), ref _collectionId, value);
        }

        public string PrevCollectionId
        {
            get => _prevCollectionId;
            set => SetValue(nameof(PrevCollectionId), ref _prevCollectionId, value);
        }

        public string PrevFolderId
        {
            get => _prevFolderId;
            set => SetValue(nameof(PrevFolderId), ref _prevFolderId, value);
        }

        public string ParentId
        {
            get => _parentId;
            set => SetValue(nameof(ParentId), ref _parentId, value);
        }

        public RegistryType FileType
        {
            get => _fileType;
            set => SetValue(nameof(FileType), ref _fileType, value);
        }

        public RegistryChangeType ChangeType
        {
            get => _changeType;
            set => SetValue(nameof(ChangeType), ref _changeType, value);
        }

        public string Checksum
        {
            get => _checksum;
            set => SetValue(nameof(Checksum), ref _checksum, value);
        }

        public RegistryStatus Status
        {
            get => _status;
            set => SetValue(nameof(Status), ref _status, value);
        }

        public DateTime LastModified
        {
            get => _lastModified;
            set
            {
                // SpecifyKind relabels without converting: a local 10:00 value is stored as 10:00
                // UTC, so callers must pass times that are already UTC.
                value = DateTime.SpecifyKind(value, DateTimeKind.Utc);

                SetValue(nameof(LastModified), ref _lastModified, value);
            }
        }

        public IconStatus IconOverlayStatus
        {
            get => _iconOverlayStatus;
            set => SetValue(nameof(IconOverlayStatus), ref _iconOverlayStatus, value);
        }

        public string UserId
        {
            get => _userId;
            set => SetValue(nameof(UserId), ref _userId, value);
        }

        public string FilePath
        {
            get => _filePath?.Trim();
            set => SetValue(nameof(FilePath), ref _filePath, value?.Trim());
        }

        public DateTime? VersionDate
        {
            get => _versionDate;
            set
            {
                // Null stays null; only a present value has its Kind set to UTC, with the same
                // no-conversion relabelling as LastModified.
                if (value.HasValue)
                {
                    value = DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
                }

                SetValue(nameof(VersionDate), ref _versionDate, value);
            }
        }

        public DateTime? UploadDate
        {
            get => _uploadDate;
            set
            {
                if (value.HasValue)
                {
                    value = DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
                }

                SetValue(nameof(UploadDate), ref _uploadDate, value);
            }
        }

        public DateTime? AccessDate
        {
            get => _accessDate;
            // Init-only, so the access date can be given only while the entry is being
            // constructed.
            init
            {
                if (value.HasValue)
                {
                    value = DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
                }

                SetValue(nameof(AccessDate), ref _accessDate, value);
            }
        }

        public long FileSize
        {
            get => _fileSize;
            set => SetValue(nameof(FileSize), ref _fileSize, value);
        }
        public RegistryRight Right
        {
            get => _right;
            set => SetValue(nameof(Right), ref _right, value);
        }

        public RightsShareTargetType RightShareType
        {
            get => _rightShareType;
            set => SetValue(nameof(RightShareType), ref _rightShareType, value);
        }

        public string RightTargetId
        {
            get => _rightTargetId;
            set => SetValue(nameof(RightTargetId), ref _rightTargetId, value);
        }

        /// <summary>
        /// Log label: FilePath formatted by a Utils path helper, followed by BackendId in
        /// parentheses.
        /// </summary>
        public string LogName => $"'{Obfuscator.Path(FilePath)}' ({BackendId})";

        public bool IsOwned => Right == RegistryRight.OWNER;

        /// <summary>
        /// Touches the disk on every read, resolving FilePath to an absolute path first; see
        /// ExistsAtPath.
        /// </summary>
        public bool ExistsInFileSystem => ExistsAtPath(FileType, FilePath);

        /// <summary>
        /// Null and empty BackendId both count as unknown to the backend, as for entries made by
        /// the local factories.
        /// </summary>
        public bool HasBackendConnection => !String.IsNullOrEmpty(BackendId);

        /// <summary>
        /// True for cloud entries whose Status still carries Download, such as the folders and
        /// tenants built by the factories below.
        /// </summary>
        public bool NeedsInitialSync => HasBackendConnection && Status.HasFlag(RegistryStatus.Download);

        /// <summary>
        /// Checks BackendId only for null, so an empty string passes here while
        /// HasBackendConnection treats it as absent.
        /// </summary>
        public bool IsSynchronized => !IsLocalChange && !Status.HasFlag(RegistryStatus.Running) && BackendId != null;

        /// <summary>
        /// Only hydrated (Synced) entries can report a local change; then any of three cases
        /// counts: a ChangeType other than exactly NONE or exactly DELETED, a file-type entry with
        /// no checksum yet, or the Conflict flag. For example, a Synced entry whose type is a file
        /// representation and whose Checksum is null reports a change even with ChangeType NONE.
        /// </summary>
        public bool IsLocalChange => IsHydrated &&
                                     ((ChangeType != RegistryChangeType.NONE && ChangeType != RegistryChangeType.DELETED) ||
                                      (FileType.IsFileRepresentation() && Checksum == null) ||
                                      IsConflict);

        public bool IsCreated => ChangeType.HasFlag(RegistryChangeType.Create);

        public bool IsDeleted => ChangeType.HasFlag(RegistryChangeType.DELETED);

        public bool IsMoved=> ChangeType.HasFlag(RegistryChangeType.Moved);

        /// <summary>
        /// A move counts as scheduled only when the entry was not newly created and a previous
        /// collection or folder id was recorded to move from.
        /// </summary>
        public bool IsScheduledMove => IsMoved && !IsCreated && (PrevCollectionId != null || PrevFolderId != null);

        /// <summary>
        /// FileName must be non-null; the comparison ignores case, so 'Report.PDF' against
        /// 'report.pdf' is no naming conflict.
        /// </summary>
        public bool IsNamingConflict => !FileName.Equals(DisplayName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Change type update
        /// </summary>
        public bool IsChanged => ChangeType.HasFlag(RegistryChangeType.CHANGED);

        public bool IsAvailable => !ChangeType.HasFlag(RegistryChangeType.DELETED) && !Status.HasFlag(RegistryStatus.DELETED);

        /// <summary>
        /// Separates edits to existing entries from new ones: CHANGED set together with Create
        /// yields false.
        /// </summary>
        public bool IsStatusChanged => ChangeType.HasFlag(RegistryChangeType.CHANGED) && !ChangeType.HasFlag(RegistryChangeType.Create);

        public bool IsMovedDeletedOrRenamed =>
            ChangeType.HasFlag(RegistryChangeType.Moved) || ChangeType.HasFlag(RegistryChangeType.Rename) || ChangeType.HasFlag(RegistryChangeType.DELETED);

        /// <summary>
        /// IsHydrated is the gate IsLocalChange checks first.
        /// </summary>
        public bool IsHydrated => Status.HasFlag(RegistryStatus.Synced);
        public bool IsPinned => Status.HasFlag(RegistryStatus.Pinned);

        public bool IsConflict => Status.HasFlag(RegistryStatus.Conflict);

        public bool IsResolvedConflict => Status.HasFlag(RegistryStatus.ResolvedConflict);

        public bool IsAudited => Status.HasFlag(RegistryStatus.Audited);

        public bool IsPinning => Status.HasFlag(RegistryStatus.PinInProgress);

        public bool IsStatusError => Status.HasError();

        public bool IsStatusArchived => Status.HasFlag(RegistryStatus.ARCHIVED);

        public bool IsStatusConflict => Status.HasFlag(RegistryStatus.Conflict);

        public bool IsStatusRunning => Status.HasFlag(RegistryStatus.Running);

        public bool IsSharedViaLink => Status.HasFlag(RegistryStatus.Linked);

        public bool IsShared => Status.HasFlag(RegistryStatus.Shared);

        /// <summary>
        /// Another user's lock is the Locked flag without LockedOwner; AddLockStatus sets both only
        /// when the lock holder is the entry's user.
        /// </summary>
        public bool IsStatusLockedByOther => Status.HasFlag(RegistryStatus.Locked) && !IsStatusLockedOwned;

        public bool IsStatusLockedOwned => Status.HasFlag(RegistryStatus.LockedOwner);

        public bool IsStatusChangeConfirmed => Status.HasFlag(RegistryStatus.SyncConfirmed);

        /// <summary>
        /// Reads the icon overlay, not Status.
        /// </summary>
        public bool IsStatusIgnored => IconOverlayStatus == IconStatus.IGNORED;

        public override string ToString()
        {
            // Also forms the message of InvalidRegistryEntryUpdateException; dates, rights and
            // parent ids are not included.
            return $"[RegistryEntry Id='{Id}', FileName='{FileName}', FilePath='{FilePath}', FileType='{FileType}', ChangeType='{ChangeType}', EntityId='{EntityId}', BackendId='{BackendId}', Version='{Version}', Status='{Status}']";
        }

        public RegistryEntry Clone()
        {
            // Copies every stored value including Id. IsTrackingChanges is assigned last;
            // initializer assignments run in written order, so it is set after all copies.
            return new RegistryEntry
            {
                Id = Id,
                FileType = FileType,
                BackendId = BackendId,
                CollectionId = CollectionId,
                DisplayName = DisplayName,
                FileName = FileName,
                FilePath = FilePath,
                ChangeType = ChangeType,
                EntityId = EntityId,
                IconOverlayStatus = IconOverlayStatus,
                LastModified = LastModified,
                ParentId = ParentId,
                PrevCollectionId = PrevCollectionId,
                PrevFolderId = PrevFolderId,
                Checksum = Checksum,
                UserId = UserId,
                Version = Version,
                Status = Status,
                VersionDate = VersionDate,
                UploadDate = UploadDate,
                AccessDate = AccessDate,
                FileSize = FileSize,
                Right = Right,
                RightShareType = RightShareType,
                RightTargetId = RightTargetId,
                IsTrackingChanges = true
            };
        }

        /// <summary>
        /// rightData must be non-null; each of the three values passes through its tracked setter.
        /// </summary>
        public void SetRightData(RegistryRightData rightData)
        {
            Right = rightData.Right;
            RightShareType = rightData.ShareType;
            RightTargetId = rightData.TargetId;
        }

        /// <summary>
        /// parent must be non-null; it supplies CollectionId, ParentId and UserId. FileName comes
        /// from the argument while DisplayName is the last segment of filePath, so the two can
        /// differ and make IsNamingConflict true.
        /// </summary>
        public static RegistryEntry CreateNewLocalDocument(string fileName, string filePath, RegistryEntry parent)
        {
            // The path is made absolute only for this disk lookup; FilePath keeps the value as
            // passed.
            var localFileInfo = new FileInfo(DataPathUtils.EnsureIsAbsolutePath(filePath));
            string id = Uuid.GenerateNew();

            // When the file exists, its last write time, creation time and length fill
            // LastModified, VersionDate and FileSize; otherwise the current time and 0 are used.
            // EntityId is a second fresh Uuid, separate from Id, and no BackendId is set, so
            // HasBackendConnection stays false.
            var result = new RegistryEntry
            {
                FileName = fileName,
                DisplayName = Path.GetFileName(filePath),
                ChangeType = RegistryChangeType.Create,
                CollectionId = parent.CollectionId,
                FileType = RegistryType.Document,
                LastModified = localFileInfo.Exists ? localFileInfo.LastWriteTimeUtc : DateTime.UtcNow,
                ParentId = parent.Id,
                UserId = parent.UserId,
                Version = 0,
                Status = RegistryStatus.Synced,
                FilePath = filePath,
                EntityId = Uuid.GenerateNew(),
                VersionDate = localFileInfo.Exists ? localFileInfo.CreationTimeUtc : DateTime.UtcNow,
                UploadDate = null,
                FileSize = localFileInfo.Exists ? localFileInfo.Length : 0,
                Right = RegistryRight.OWNER,
                Id = id
            };

            return result;
        }

        /// <summary>
        /// Thin wrappers that fix the registry type; folder and collection defaults differ inside
        /// CreateNewLocalDirectory.
        /// </summary>
        public static RegistryEntry CreatedNewLocalFolder(string filePath, RegistryEntry parent)
        {
            return CreateNewLocalDirectory(filePath, parent, RegistryType.Folder);
        }

        public static RegistryEntry CreatedNewLocalCollection(string filePath, RegistryEntry parent)
        {
            return CreateNewLocalDirectory(filePath, parent, RegistryType.Collection);
        }

        /// <summary>
        /// Folders start with no rights, while collections start owned by the parent's user id;
        /// both get a user share type.
        /// </summary>
        private static RegistryEntry CreateNewLocalDirectory(string filePath, RegistryEntry parent, RegistryType registryType)
        {
            // Unlike documents, no disk lookup is made: LastModified, VersionDate and UploadDate
            // all take the current time and FileSize stays 0.
            string id = Uuid.GenerateNew();

            // Any type other than Folder gets the collection values for Right and RightTargetId.
            var result = new RegistryEntry
            {
                FileName = Path.GetFileName(filePath),
                DisplayName = Path.GetFileName(filePath),
                Status = RegistryStatus.Synced,
                ChangeType = RegistryChangeType.Create,
                CollectionId = parent.CollectionId,
                FileType = registryType,
                LastModified = DateTime.UtcNow,
                ParentId = parent.Id,
                UserId = parent.UserId,
                Version = 0,
                Id = id,
                FilePath = filePath,
                VersionDate = DateTime.UtcNow,
                Right = registryType == RegistryType.Folder ? RegistryRight.NONE : RegistryRight.OWNER,
                RightShareType = RightsShareTargetType.USER,
                RightTargetId = registryType == RegistryType.Folder ? null : parent.UserId,
                UploadDate = DateTime.UtcNow
            };

            return result;
        }

        /// <summary>
        /// Builds an entry for a backend document under parent, with EntityId supplied by the
        /// caller; a missing DocumentDate falls back to the current time, and Status starts as the
        /// archive and link flags plus Detached.
        /// </summary>
        public static RegistryEntry CreateCloudDocument<T>(RegistryEntry parent, T document, string entityId) where T : IDocumentBasicMetadata, IDocumentLockMetadata, IDocumentLinkMetadata
        {
            string id = Uuid.GenerateNew();

            var result = new RegistryEntry
            {
                CollectionId = parent.CollectionId,
                ParentId = parent.Id,
                FileType = RegistryType.Document,
                Id = id,
                EntityId = entityId,
                UserId = parent.UserId,
                IconOverlayStatus = IconStatus.OK,
                Version = document.Version,
                BackendId = document.Id,
                Status = GetDocumentStatus(document) | RegistryStatus.Detached,
                LastModified = document.DocumentDate ?? DateTime.UtcNow,
                VersionDate = document.VersionDate,
                UploadDate = document.UploadDate,
                FileSize = document.Size
            };

            // Name and path come from the parent's FilePath and the document name cleaned by
            // FileNameUtils.
            result.SetNameAndPath(parent.FilePath, FileNameUtils.CleanName(document));

            // Runs after the initializer so lock flags are added to the Status already built,
            // comparing against the UserId copied from parent.
            AddLockStatus(document, result, result.UserId);

            return result;
        }

        /// <summary>
        /// Right, Version and FileSize keep their defaults, and all three dates are the current
        /// time.
        /// </summary>
        public static RegistryEntry CreateCloudFolder(RegistryEntry parentEntry, IFolderBaseData folder)
        {
            string id = Uuid.GenerateNew();

            var result = new RegistryEntry
            {
                Id = id,
                FileType = RegistryType.Folder,
                BackendId = folder.Id,
                CollectionId = parentEntry.CollectionId,
                ParentId = parentEntry.Id,
                LastModified = DateTime.UtcNow,
                UploadDate = DateTime.UtcNow,
                VersionDate = DateTime.UtcNow,
                UserId = parentEntry.UserId,
                IconOverlayStatus = IconStatus.OK,
                Status = folder.Shared ? RegistryStatus.Shared : RegistryStatus.NONE
            };

            // Status is built in steps: Shared from the folder, Linked when a link exists, then
            // ARCHIVED inherited from an archived parent.
            if (folder.Link != null)
            {
                result.Status |= RegistryStatus.Linked;
            }

            if (parentEntry.IsStatusArchived)
            {
                result.Status |= RegistryStatus.ARCHIVED;
            }

            // Download makes NeedsInitialSync true once the folder has a non-empty BackendId;
            // Detached and Remote are added to every cloud folder.
            result.Status |= RegistryStatus.Detached | RegistryStatus.Download | RegistryStatus.Remote;

            result.SetNameAndPath(parentEntry.FilePath, FileNameUtils.CleanName(folder));

            return result;
        }

        public static RegistryEntry CreateCloudCollection(RegistryEntry parent, Collection collection)
        {
            string id = Uuid.GenerateNew();

            // CollectionId is the collection's own id rather than the parent's, so entries created
            // under it copy that id. Status keeps the collection's flags plus Detached and Remote,
            // without Download.
            var result = new RegistryEntry
            {
                Id = id,
                BackendId = collection.Id,
                ParentId = parent.Id,
                IconOverlayStatus = IconStatus.OK,
                FileType = RegistryType.Collection,
                UserId = parent.UserId,
                CollectionId = collection.Id,
                LastModified = DateTime.UtcNow,
                Version = 0,
                Status = collection.RegistryStatus | RegistryStatus.Detached | RegistryStatus.Remote,
                VersionDate = DateTime.UtcNow,
                UploadDate = DateTime.UtcNow
            };

            result.SetNameAndPath(parent.FilePath, FileNameUtils.CleanName(collection));

            return result;
        }

        public static RegistryEntry CreateCloudTenant(TenantData tenantData)
        {
            // Builds a root entry with no ParentId or CollectionId; the path is the separator plus
            // the cleaned name, so 'Team' gives '\Team' on Windows.
            string name = FileNameUtils.CleanName(tenantData);

            return new RegistryEntry
            {
                Id = Uuid.GenerateNew(),
                BackendId = tenantData.Id,
                FilePath = Path.DirectorySeparatorChar + name,
                FileName = name,
                DisplayName = name,
                FileType = RegistryType.TENANT,
                UserId = tenantData.User.Id,
                IconOverlayStatus = IconStatus.OK,
                Status = RegistryStatus.Detached | RegistryStatus.Download,
                Version = 0,
                VersionDate = DateTime.UtcNow,
                LastModified = DateTime.UtcNow
            };
        }

        private static bool ExistsAtPath(RegistryType registryType, string entryPath)
        {
            // Documents are checked with File.Exists and every other type with Directory.Exists,
            // so a folder entry pointing at a file reports false.
            string absolutePath = DataPathUtils.EnsureIsAbsolutePath(entryPath);

            return registryType != RegistryType.Document ? Directory.Exists(absolutePath) : File.Exists(absolutePath);
        }

        private static void AddLockStatus<T>(T documentMetadata, RegistryEntry registry, string userId) where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            // Only the 'create-new-version' lock counts, and a null Locks list means no lock.
            // LockedBy is compared ordinally, so a lock by 'u1' for user 'u1' adds LockedOwner
            // while one by 'U1' does not.
            if (documentMetadata.Locks?.Contains("create-new-version") ?? false)
            {
                registry.Status |= RegistryStatus.Locked;

                if (documentMetadata.LockedBy == userId)
                {
                    registry.Status |= RegistryStatus.LockedOwner;
                }
            }
        }

        private static RegistryStatus GetDocumentStatus<T>(T document) where T : IDocumentBasicMetadata, IDocumentLockMetadata, IDocumentLinkMetadata
        {
            // Lock flags are left to AddLockStatus; this maps only ArchivedDate and Link, so an
            // archived document with a link gets ARCHIVED | Linked.
            RegistryStatus result = RegistryStatus.NONE;

            if (document.ArchivedDate != null)
            {
                result |= RegistryStatus.ARCHIVED;
            }

            if (document.Link != null)
            {
                result |= RegistryStatus.Linked;
            }

            return result;
        }
    }
}
