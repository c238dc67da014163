using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using Vanara.InteropServices;
using Vanara.PInvoke;
using Vanara.Extensions;
using TorneTor.PInvoke;
using TorneTor.Utils;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Placeholders
{
	/// <inheritdoc />
	public sealed class Placeholder : IPlaceholder
	{
		/// <summary>
		/// Identity of the placeholder.
		/// </summary>
		private Guid _identity;

		/// <summary>
		/// Cloud file system entry path.
		/// </summary>
		private readonly string _path;

		/// <summary>
		/// Placeholder state of the placeholder file.
		/// </summary>
		private PlaceholderState _state;

		/// <summary>
		/// Returns the placeholder state of the file or directory.
		/// </summary>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public PlaceholderState State
		{
			get
			{
				// State is read from disk only on the first access. Later reads return the cached
				// flags until Refresh is called again, so changes made through Pin, Unpin,
				// SetInSync, Update or by another process do not show here until then.
				if(!_refreshCalled)
				{
					Refresh();
				}

				return _state;
			}
		}

		/// <summary>
		/// Returns the type of the placeholder (file or directory).
		/// </summary>
		public PlaceholderType Type { get; }
		/// <summary>
		/// Information about the placeholder
		/// </summary>
		private CF_PLACEHOLDER_STANDARD_INFO _placeholderInfo;

		/// <summary>
		/// Whether the <see href="https://docs.microsoft.com/windows/win32/api/cfapi/nf-cfapi-cfgetplaceholderinfo" />
		/// function was already called
		/// </summary>
		private bool _refreshCalled;

		/// <summary>
		/// <see langword="true"/> if the placeholder's content has been hydrated; otherwise
		/// <see langword="false"/>. This value will be <see langword="false"/> if the file has not been opened
		/// since its creation or since the last dehydration.
		/// </summary>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public bool IsHydrated => !State.HasFlag(PlaceholderState.PARTIAL) && !State.HasFlag(PlaceholderState.PARTIALLY_ON_DISK);

		/// <summary>
		/// <see langword="true"/> if the placeholder state includes <see cref="PlaceholderState.IN_SYNC"/>. This means that the
		/// file's in-sync state has been set to IN_SYNC using the <see cref="SetInSync"/> function.
		/// </summary>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public bool IsInSync => State.HasFlag(PlaceholderState.IN_SYNC);

		/// <summary>
		/// <see langword="true"/> if the placeholder state does not include <see cref="PlaceholderState.IN_SYNC"/>.
		/// This means that the sync provider has not yet acknowledged the placeholder's in-sync state.
		/// </summary>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public bool IsNotInSync => State.HasFlag(PlaceholderState.NOT_IN_SYNC);

		/// <remarks>
		///	CF_PIN_STATE_PINNED: "When in this state, the placeholder is always present on the local disk. The cloud sync provider cannot
		///	dehydrate placeholders in this state unless the client overrides the pinned state using
		///	<see href="https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfsetpinstate">CfSetPinState</see>."
		/// </remarks>
		/// <returns><see langword="true"/> if the file is pinned and is locally available.</returns>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public bool IsPinned => State.HasFlag(PlaceholderState.PINNED);

		/// <summary>
		/// <see langword="true"/> if the placeholder state includes <see cref="PlaceholderState.PINNED_INHERIT"/>. This
		/// value will be <see langword="false"/> if the placeholder is not directly pinned but it inherits the property
		/// from a parent.
		/// </summary>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public bool IsPinnedInherit => State.HasFlag(PlaceholderState.PINNED_INHERIT);

		/// <summary>
		/// <see langword="true"/> if the placeholder state includes <see cref="PlaceholderState.PINNED_UNSPECIFIED"/>
		/// or <see cref="PlaceholderState.UNPINNED"/>. When a placeholder is unpinned, its contents are deleted
		/// from the local disk.
		/// </summary>
		/// <seealso cref="Unpin"/>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public bool IsNotPinned => NoPinState || IsUnpinned;

		/// <summary>
		/// <remarks>
		/// CF_PIN_STATE_UNSPECIFIED: "When in this state, the placeholder does not have a selective sync preference set.
		/// If the sync root is in sync mode then the placeholder will get hydrated on access of its content.
		/// But in the case of explorer's free space reclamation feature the placeholder will not get dehydrated whereas,
		/// if the placeholder was in the PINNED state it will get dehydrated."
		/// </remarks>
		/// <see langword="true"/> if placeholder is neither pinned nor unpinned and has no states. (No selective sync state
		/// set).
		/// </summary>
		public bool NoPinState => State.HasFlag(PlaceholderState.PINNED_UNSPECIFIED);

		/// <summary>
		/// <see langword="true"/> if the selective-sync state of the placeholder is
		/// <see cref="PlaceholderState.UNPINNED"/>. When a placeholder is unpinned, its contents are deleted from the
		/// local disk.
		/// </summary>
		/// <seealso cref="Unpin"/>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public bool IsUnpinned => State.HasFlag(PlaceholderState.UNPINNED);

		/// <summary>
		/// <see langword="true"/> if the selective-sync state of the placeholder is
		/// <see cref="PlaceholderState.EXCLUDED"/>. When a placeholder is excluded from sync, its contents may still
		/// be present locally.
		/// </summary>
		/// <seealso cref="Ignore"/>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public bool IsExcluded => State.HasFlag(PlaceholderState.EXCLUDED);

		/// <summary>
		/// The path to the file or directory that this class encapsulates. The path was passed into the constructor
		/// and is not modified internally.
		/// </summary>
		public string Path => _path;

		/// <summary>
		/// Returns the Sync Provider's identity for the file or directory.
		/// </summary>
		/// <value>Will return <see cref="Guid.Empty"/> if no identity can be parsed from the placeholder.</value>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public Guid Identity
		{
			get
			{
				// If we already parsed it earlier, use the already parsed value.
				if(_identity != Guid.Empty)
				{
					return _identity;
				}

				if(!_refreshCalled)
				{
					Refresh();
				}

				// Parse the identity.
				var parsedIdentity = ParseIdentityFromInfo(_placeholderInfo);

				// Perform lazy initialization
				if(parsedIdentity == Guid.Empty)
				{
					// Guid.Empty doubles as the "not parsed yet" marker, so a placeholder without
					// a usable identity is parsed again, and this warning logged again, on every
					// read. The parse always uses the info cached by the last Refresh.
					_logger.Warn($"Failed to parse identity for placeholder '{_path.Path()}'");
				}

				_identity = parsedIdentity;

				return _identity;
			}
		}

		/// <summary>
		/// Size (bytes) of this placeholder's data stored locally (on disk) in the file's unnamed data stream.
		/// </summary>
		private long OnDiskDataSize
		{
			get
			{
				if(!_refreshCalled)
				{
					Refresh();
				}

				// Served from the info cached by the last Refresh; it is not re-read per call.
				return _placeholderInfo.OnDiskDataSize;
			}
		}

		/// <summary>
		/// Returns <see langword="true"/> if the placeholder has an identity; otherwise
		/// <see langword="false"/>. Will always be <see langword="false"/> if the placeholder was
		/// created without specifying its identity upon creation.
		/// </summary>
		/// <value>
		/// <see langword="false"/> if <see cref="Identity"/> is <see cref="Guid.Empty"/>
		/// </value>
		/// <exception cref="PlaceholderException">No placeholder info exists.</exception>
		/// <exception cref="FileNotFoundException">The refernced file or directory does not exist.</exception>
		public bool HasIdentity => Identity != Guid.Empty;

		/// <summary>
		/// Logger for the CloudFilterAPI.Placeholders
		/// </summary>
		private static readonly ILog _logger = LogManager.GetLogger(typeof(Placeholder));

		/// <summary>
		/// Private constructor. Instances are created using the <see cref="Placeholder.FromEntry"/> function.
		/// </summary>
		/// <param name="filePath">Cloud file system entry path.</param>
		/// <param name="type">Type of file system entry.</param>
		private Placeholder(string filePath, PlaceholderType type)
		{
			_path = filePath;
			Type = type;
		}

		/// <summary>
		/// Re-reads placeholder information, such as when another process has modified it.
		/// </summary>
		/// <exception cref="FileNotFoundException">File does not exist.</exception>
		/// <exception cref="PlaceholderException">File is not a placeholder.</exception>
		public void Refresh()
		{
			// Set before any check can throw, so when this refresh fails the lazy getters do not
			// retry it and keep returning whatever _state and _placeholderInfo held before (their
			// default values if this was the first refresh).
			_refreshCalled = true;

			// File.Exists is false for directories and Directory.Exists is false for files, so
			// both are needed to accept either kind of entry.
			if(!File.Exists(_path) && !Directory.Exists(_path))
			{
				throw new FileNotFoundException($@"Placeholder file or directory ""{_path.Path()}"" no longer exists.");
			}

			// RefreshState assigns _state outright and RefreshInfo only ORs into it; this reset
			// leaves NONE behind if RefreshState throws before assigning.
			_state = PlaceholderState.NONE;
			// Only native error code 376 is mapped to PlaceholderException below; any other
			// Win32Exception from either call propagates unchanged.
			try
			{
				// Order matters: RefreshState overwrites _state with the find-data flags, then
				// RefreshInfo ORs in the pin and in-sync flags. Swapping the calls would drop the
				// pin state.
				RefreshState();
				RefreshInfo();
			}
			catch(Win32Exception e) when(e.NativeErrorCode == Win32Error.ERROR_NOT_A_CLOUD_FILE)
			{
				// Not a reparse point. DataPath is not a placeholder file.
				throw new PlaceholderException("Not a placeholder", _path, e);
			}
		}

		/// <summary>
		/// Dehydrates a file, releasing its content from its local hard drive and replacing its local 
		/// contents with a placeholder.
		/// This file must not have the <see cref="PlaceholderState.PINNED"/> state.
		/// </summary>
		/// <exception cref="CloudFilterException">The file could not be dehydrated.</exception>
		/// <remarks>https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfdehydrateplaceholder</remarks>
		public void Dehydrate()
		{
			// Directories are rejected before any handle is opened; the Update overloads accept
			// CF_UPDATE_FLAG_DEHYDRATE only for directory placeholders.
			if(Type == PlaceholderType.DIRECTORY)
			{
				throw new PlaceholderException("Dehydrating directories is not supported.");
			}

			_logger.DebugFormat(@"Dehydrating placeholder '{0}'", _path.Path());

			CFNativeHelper.ObtainCloudFilterOpLockHandleAndDo(_path,
			                                                  CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE,
			                                                  handle =>
			                                                  {
				                                                  // Offset 0 with length -1 asks for the whole file to
				                                                  // be dehydrated, from the start through end of file.
				                                                  var result = NativeMethods.CfDehydratePlaceholder(handle, 0, -1,
					                                                  CF_DEHYDRATE_FLAGS.CF_DEHYDRATE_FLAG_NONE);
				                                                  if(result.Failed)
				                                                  {
					                                                  throw new PlaceholderException(
						                                                  $@"Failed to dehydrate placeholder ""{_path.Path()}""", result);
				                                                  }
			                                                  },
			                                                  nameof(Dehydrate));
		}

		/// <summary>
		/// Downloads the file's content and guarantees that the file data appears locally.
		/// </summary>
		/// <remarks>https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfhydrateplaceholder</remarks>
		/// <exception cref="PlaceholderException">Failed to hydrate placeholder.</exception>
		/// <exception cref="Exception">Something unexpected happened.</exception>
		public void Hydrate()
		{
			// Directories are rejected before any handle is opened.
			if(Type == PlaceholderType.DIRECTORY)
			{
				throw new PlaceholderException("Hydrating directories is not supported.");
			}

			_logger.DebugFormat(@"Hydrating placeholder '{0}'", _path.Path());

			CFNativeHelper.ObtainReadDataHandleAndDo(_path,
			                                         handle =>
			                                         {
				                                         // Hydration starts at byte 0 and runs to end of
				                                         // file (length -1), so every range that is not yet
				                                         // on disk is requested, wherever it lies.
				                                         var result = CldApi.CfHydratePlaceholder(handle, 0, -1,
				                                                                                  CF_HYDRATE_FLAGS.CF_HYDRATE_FLAG_NONE,
				                                                                                  IntPtr.Zero);
				                                         if(result.Succeeded == false)
				                                         {
					                                         throw new PlaceholderException(
						                                         $@"Failed to hydrate placeholder ""{_path.Path()}""", result);
				                                         }
			                                         },
			                                         nameof(Hydrate));
		}

		/// <summary>
		/// Pins a placeholder file or directory.
		/// </summary>
		/// <param name="flags">
		///	<para>A bitwise-OR'd value of the following flags:
		///		<list type="bullet">
		///			<item><see cref="CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE"/>, pin the directory and all
		///			<see href="https://en.wikipedia.org/wiki/Tree_structure">descendants</see>.</item>
		///			<item><see cref="CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE_ONLY"/> pin only the child directories and files.
		///			Includes all descendants.</item>
		///			<item><see cref="CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE_STOP_ON_ERROR"/> stop setting the pin state
		///			on the first error.</item>
		///		</list>
		///		All flags are ignored for single file placeholders.
		/// </para>
		/// </param>
		/// <exception cref="CloudFilterException">The pinning operation was unsuccessful.</exception>
		/// <remarks>
		/// <see href="https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfsetpinstate">CfSetPinState</see>
		/// </remarks>
		public void Pin(CF_SET_PIN_FLAGS flags = 0)
		{
			// A flags value of 0 is CF_SET_PIN_FLAG_NONE; per the parameter docs the flags only
			// matter for directories.
			SetPlaceholderPinState(_path, CF_PIN_STATE.CF_PIN_STATE_PINNED, flags);
		}

		/// <summary>
		/// Set the pinning state of the placeholder to <see cref="CF_PIN_STATE.CF_PIN_STATE_INHERIT"/>.
		/// </summary>
		/// <exception cref="CloudFilterException">The pinning operation was unsuccessful.</exception>
		public void PinInherited(CF_SET_PIN_FLAGS flags = 0)
		{
			// Ignore pinned and make it to be pinned similar to the parent directory it belongs to.
			SetPlaceholderPinState(_path, CF_PIN_STATE.CF_PIN_STATE_INHERIT, flags);
		}

		/// <summary>
		/// Marks file or directory as unpinned and dehydrates it.
		/// </summary>
		/// <exception cref="CloudFilterException">The file could not be dehydrated or pinned.</exception>
		public void Unpin(CF_SET_PIN_FLAGS flags = 0)
		{
			// This method only sets the pin state to UNPINNED; it makes no dehydrate call of its
			// own.
			SetPlaceholderPinState(_path, CF_PIN_STATE.CF_PIN_STATE_UNPINNED, flags);
		}

		/// <summary>
		/// Resets the pin state to <see cref="CF_PIN_STATE.CF_PIN_STATE_UNSPECIFIED"/>
		/// </summary>
		/// <exception cref="CloudFilterException">Failed to reset pin state.</exception>
		public void ResetPin()
		{
			// Same native state as UnpinNoDehydrate, but always without flags, so on a directory
			// the reset is not applied to descendants.
			SetPlaceholderPinState(_path, CF_PIN_STATE.CF_PIN_STATE_UNSPECIFIED, CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE);
		}

		/// <summary>
		/// Un-pins a file or a directory.
		/// </summary>
		/// <remarks>
		/// https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfsetpinstate
		/// Sets the pin state to CF_PIN_STATE_UNSPECIFIED.
		/// </remarks>
		/// <param name="flags">CF_SET_PIN_FLAGS pin flags</param>
		public void UnpinNoDehydrate(CF_SET_PIN_FLAGS flags = 0)
		{
			// Sets the same UNSPECIFIED state as ResetPin; the only difference is that the
			// caller's flags are passed through.
			SetPlaceholderPinState(_path, CF_PIN_STATE.CF_PIN_STATE_UNSPECIFIED, flags);
		}

		/// <summary>
		/// Marks a file as in-sync with the cloud provider. This means that the cloud provider has ack'ed all necessary updates
		/// on the file.
		/// </summary>
		/// <exception cref="CloudFilterException">The file's in-sync state could not be set.</exception>
		public void SetInSync()
		{
			SetPlaceholderInSyncState(_path, CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC);
		}

		/// <summary>
		/// Marks a file as out-of-sync with the cloud provider. This means that there are some updates that need
		/// to be addressed by the cloud provider.
		/// </summary>
		/// <exception cref="CloudFilterException">The file's in-sync state could not be set.</exception>
		public void SetNotInSync()
		{
			SetPlaceholderInSyncState(_path, CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC);
		}

		/// <summary>
		/// Set CF_PIN_STATE.CF_PIN_STATE_EXCLUDED on the placeholder, with CF_SET_PIN_FLAG_RECURSE as flag.
		/// </summary>
		/// <see href="https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfsetpinstate"/>
		public void Ignore()
		{
			// Always recursive, so on a directory every descendant is excluded as well. Excluded
			// placeholders then report Guid.Empty as identity, see ParseIdentityFromInfo.
			SetPlaceholderPinState(_path, CF_PIN_STATE.CF_PIN_STATE_EXCLUDED, CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE);
		}

		/// <summary>
		/// Clears placeholder information from the file or directory.
		/// </summary>
		/// <exception cref="CloudFilterException">The operation was unsuccessful.</exception>
		public void Revert()
		{
			CFNativeHelper.ObtainWriteDataHandleAndDo(_path,
			                                          handle =>
			                                          {
				                                          var result = CldApi.CfRevertPlaceholder(handle, CF_REVERT_FLAGS.CF_REVERT_FLAG_NONE,
					                                          IntPtr.Zero);
				                                          if(result.Succeeded == false)
				                                          {
					                                          throw new PlaceholderException(
						                                          $@"Failed to revert placeholder ""{_path.Path()}""", result);
				                                          }
			                                          },
			                                          nameof(Revert));
		}

		/// <summary>
		/// Allows updating of some properties of a file or directory placeholder. Most notably the file identity.
		/// </summary>
		/// <param name="identity">The new file identity to update for the placeholder</param>
		public void Update(string identity)
		{
			// All-zero metadata and no flags are passed. A null or empty identity string sends no
			// identity at all (see the private Update); removal goes through ClearIdentity with
			// CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY.
			Update(default, identity, CF_UPDATE_FLAGS.CF_UPDATE_FLAG_NONE);
		}

		/// <summary>
		/// Allows updating of some properties of a file or directory placeholder. Most notably file or directory
		/// basic info, and changing the sync state from dehydrated to hydrated.
		/// </summary>
		/// <param name="updateFlags">
		///		The flags for update arguments. Most notably <see cref="CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE"/>.
		///		Supported dehydration only for directory placeholders.
		///		More: https://learn.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_update_flags
		/// </param>
		/// <remarks>
		/// In case the FILETIME variables CreationTime, LastAccessTime, LastWriteTime are set to 0, they will be parsed into
		/// UTC_NOW by Windows. (See https://learn.microsoft.com/en-us/windows/win32/api/cfapi/ns-cfapi-cf_fs_metadata)
		/// </remarks>
		public void Update(CF_UPDATE_FLAGS updateFlags)
		{
			// Each of these overloads passes the current identity back. It is read through
			// Identity, which may run the first Refresh and throw if the entry is not a
			// placeholder; excluded placeholders and those without a parsable identity yield null,
			// so no identity is sent.
			Update(default, GetExistingIdentityString(), updateFlags);
		}

		/// <summary>
		/// Allows updating of some properties of a file or directory placeholder. Most notably the file or directory
		/// size, file identity, basic info, and changing the sync state from dehydrated to hydrated.
		/// </summary>
		/// <param name="fileSize">File size in bytes of the file that this placeholder file represents.</param>
		/// <param name="updateFlags">
		///		The flags for update arguments. Most notably <see cref="CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE"/>.
		///		Supported dehydration only for directory placeholders.
		///		More: https://learn.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_update_flags
		/// </param>
		/// <remarks>
		/// In case the FILETIME variables CreationTime, LastAccessTime, LastWriteTime are set to 0, they will be parsed into
		/// UTC_NOW by Windows. (See https://learn.microsoft.com/en-us/windows/win32/api/cfapi/ns-cfapi-cf_fs_metadata)
		/// </remarks>
		public void Update(long fileSize, CF_UPDATE_FLAGS updateFlags)
		{
			// Only FileSize is set; BasicInfo stays all zero, so the timestamp rule in the remarks
			// applies.
			Update(new CF_FS_METADATA { FileSize = fileSize },
			       GetExistingIdentityString(), updateFlags);
		}

		/// <summary>
		/// Allows updating of some properties of a file or directory placeholder. Most notably file or directory
		/// basic info, and changing the sync state from dehydrated to hydrated.
		/// </summary>
		/// <param name="fileInfo">
		/// Basic file system attributes of the file or directory that this placeholder file represents.
		/// <example>C#
		/// Example create basic to update basic info:
		/// <code>
		///		CF_FS_METADATA fsMetadata = new CF_FS_METADATA()
		///		{
		///			BasicInfo = new Kernel32.FILE_BASIC_INFO()
		///			{
		///				FileAttributes = FileAttributes.Normal,
		///				CreationTime = DateTime.UtcNow.ToFileTimeUtc(),
		///				LastAccessTime = DateTime.UtcNow.ToFileTimeUtc(),
		///				LastWriteTime = DateTime.UtcNow.ToFileTimeUtc(),
		///				ChangeTime = DateTime.UtcNow.ToFileTimeUtc()
		///			}
		///		};
		/// </code>
		/// </example>
		/// </param>
		/// <param name="updateFlags">
		///		The flags for update arguments. Most notably <see cref="CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE"/>.
		///		Supported dehydration only for directory placeholders.
		///		More: https://learn.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_update_flags
		/// </param>
		/// <remarks>
		/// In case the FILETIME variables CreationTime, LastAccessTime, LastWriteTime are set to 0, they will be parsed into
		/// UTC_NOW by Windows. (See https://learn.microsoft.com/en-us/windows/win32/api/cfapi/ns-cfapi-cf_fs_metadata)
		/// </remarks>
		public void Update(Kernel32.FILE_BASIC_INFO fileInfo, CF_UPDATE_FLAGS updateFlags)
		{
			Update(new CF_FS_METADATA { BasicInfo = fileInfo },
			       GetExistingIdentityString(), updateFlags);
		}

		/// <summary>
		/// Allows updating of some properties of a file or directory placeholder. Most notably the file or directory
		/// size, file identity, basic info, and changing the sync state from dehydrated to hydrated.
		/// </summary>
		/// <param name="fileSize">File size in bytes of the file that this placeholder file represents.</param>
		/// <param name="fileInfo">
		/// Basic file system attributes of the file or directory that this placeholder file represents.
		/// <example>C#
		/// Example create basic to update basic info:
		/// <code>
		///		CF_FS_METADATA fsMetadata = new CF_FS_METADATA()
		///		{
		///			BasicInfo = new Kernel32.FILE_BASIC_INFO()
		///			{
		///				FileAttributes = FileAttributes.Normal,
		///				CreationTime = DateTime.UtcNow.ToFileTimeUtc(),
		///				LastAccessTime = DateTime.UtcNow.ToFileTimeUtc(),
		///				LastWriteTime = DateTime.UtcNow.ToFileTimeUtc(),
		///				ChangeTime = DateTime.UtcNow.ToFileTimeUtc()
		///			}
		///		};
		/// </code>
		/// </example>
		/// </param>
		/// <param name="updateFlags">
		///		The flags for update arguments. Most notably <see cref="CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE"/>.
		///		Supported dehydration only for directory placeholders.
		///		More: https://learn.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_update_flags
		/// </param>
		/// <remarks>
		/// In case the FILETIME variables CreationTime, LastAccessTime, LastWriteTime are set to 0, they will be parsed into
		/// UTC_NOW by Windows. (See https://learn.microsoft.com/en-us/windows/win32/api/cfapi/ns-cfapi-cf_fs_metadata)
		/// </remarks>
		public void Update(long fileSize, Kernel32.FILE_BASIC_INFO fileInfo, CF_UPDATE_FLAGS updateFlags)
		{
			Update(new CF_FS_METADATA
			       {
				       BasicInfo = fileInfo,
				       FileSize = fileSize
			       },
			       GetExistingIdentityString(), updateFlags);
		}

		/// <summary>
		/// Makes a call to <see href="https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfupdateplaceholder" >
		/// CfUpdatePlaceholder</see> with the provided parameters.
		/// </summary>
		/// <param name="metaData">The new file system metadata for the placeholder.</param>
		/// <param name="fileIdentity">The new file identity for the placeholder.</param>
		/// <param name="updateFlags">The flags for update arguments.</param>
		private void Update(CF_FS_METADATA metaData, string fileIdentity, CF_UPDATE_FLAGS updateFlags)
		{
			// Dehydration through Update is refused for files only; directory placeholders may
			// pass CF_UPDATE_FLAG_DEHYDRATE, and files go through Dehydrate instead. UNKNOWN
			// cannot occur here because FromEntry rejects it.
			if(Type == PlaceholderType.FILE && updateFlags.HasFlag(CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE))
			{
				throw new InvalidOperationException("Dehydration is not supported for files using Update().");
			}

			CFNativeHelper.ObtainWriteDataHandleAndDo(_path,
			                                          handle =>
			                                          {
				                                          using SafeCoTaskMemString idSafeString = string.IsNullOrEmpty(fileIdentity)
					                                          ? null
					                                          : new SafeCoTaskMemString(fileIdentity, CharSet.Unicode);
				                                          // The USN written back by the call is not used.
				                                          long usn = 0;
				                                          // The identity is passed as UTF-16 with its byte
				                                          // length taken from the buffer size, which
				                                          // ParseIdentityFromInfo and IdentityFromPointer
				                                          // treat as including one trailing null character. No
				                                          // dehydrate ranges are given (null, 0).
				                                          var result = CldApi.CfUpdatePlaceholder(
					                                          handle,
					                                          ref metaData,
					                                          idSafeString != null ? (IntPtr)idSafeString : IntPtr.Zero,
					                                          idSafeString != null ? (uint)idSafeString.Size : 0,
					                                          null, 0, updateFlags, ref usn);

				                                          if(result.Failed)
				                                          {
					                                          // This path throws CloudFilterException, while the
					                                          // other native calls in this class throw
					                                          // PlaceholderException.
					                                          throw new CloudFilterException(
						                                          $@"Failed to update placeholder for file ""{_path.Path()}""", result);
				                                          }

				                                          // Logged only after success; failures surface only
				                                          // through the exception.
				                                          _logger.DebugFormat(
					                                          @"CfUpdatePlaceholder file: {0} flags: {1} result: {2} size: {3}",
					                                          _path.Path(), updateFlags, result, metaData.FileSize);
			                                          },
			                                          nameof(Update));
		}

		/// <summary>
		/// Clears file identity and updates it.
		/// </summary>
		public void ClearIdentity()
		{
			// Don't update if file identity is already empty.
			if(!HasIdentity)
			{
				return;
			}

			// Cleared so the cached value is not returned afterwards. Identity then parses again
			// from the info cached by the last Refresh, so until Refresh runs it can still report
			// the removed identity. If the update throws, the placeholder keeps its identity and
			// it is parsed again on the next read.
			_identity = Guid.Empty;
			// Null identity together with CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY, with all-zero
			// metadata as in Update(string).
			Update(default, null, CF_UPDATE_FLAGS.CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY);
		}

		/// <summary>
		/// Returns the existing identity of this placeholder.
		/// </summary>
		/// <returns>Existing identity string or null, if not available.</returns>
		private string GetExistingIdentityString()
		{
			// May run the first Refresh and throw FileNotFoundException or PlaceholderException.
			if(!HasIdentity)
			{
				return null;
			}

			// Guid.ToString gives the 36-character hyphenated form, which Guid.TryParse in
			// ParseIdentityFromInfo reads back.
			return Identity.ToString();
		}

		/// <summary>
		/// Refreshes the Placeholder State of the placeholder file.
		/// </summary>
		/// <exception cref="FileNotFoundException">File of placeholder not found.</exception>
		/// <exception cref="PlaceholderException">User passed in a normal file not a placeholder file.</exception>
		private void RefreshState()
		{
			// FetchState never returns NONE for a valid placeholder because it always adds IN_SYNC
			// or NOT_IN_SYNC, so NONE here means the find data showed no placeholder or an invalid
			// state.
			_state = FetchState(_path);
			if(_state != PlaceholderState.NONE)
			{
				return;
			}

			// Tells a vanished entry apart from an ordinary file or directory that is not a
			// placeholder.
			if(!System.IO.Path.Exists(_path))
			{
				throw new
					FileNotFoundException(@"Placeholder file or directory not found", _path.Path());
			}

			throw new PlaceholderException($@"File or directory ""{_path.Path()}"" is not a valid placeholder.");
		}

		/// <summary>
		/// Computes <see cref="PlaceholderState"/> to the give path.
		/// </summary>
		/// <param name="path">Path to compute <see cref="PlaceholderState"/> to.</param>
		/// <returns></returns>
		public static PlaceholderState FetchState(string path)
		{
			// Reads the state from the directory entry's find data, not from the placeholder info
			// used by RefreshInfo.
			var state = GetPlaceholderStateFromFindData(path);
			if(!IsStateValid(state))
			{
				return PlaceholderState.NONE;
			}

			var placeholderState = PlaceholderState.NONE;
			// Only the five flags below are carried over; any other CF_PLACEHOLDER_STATE bit in
			// the find data is dropped.
			foreach(var flag in state.GetFlags())
			{
				switch(flag)
				{
					case CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_SYNC_ROOT:
						placeholderState |= PlaceholderState.SYNC_ROOT;
						break;

					case CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_ESSENTIAL_PROP_PRESENT:
						placeholderState |= PlaceholderState.ESSENTIAL_PROP_PRESENT;
						break;

					case CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PARTIAL:
						placeholderState |= PlaceholderState.PARTIAL;
						break;

					case CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK:
						placeholderState |= PlaceholderState.PARTIALLY_ON_DISK;
						break;

					case CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_IN_SYNC:
						placeholderState |= PlaceholderState.IN_SYNC;
						break;
				}
			}

			// When the placeholder has an empty identity,
			// the IN_SYNC flag is not set by default.
			// Setting the NOT_IN_SYNC flag manually,
			// if no other value is set now for consistency.
			if(!placeholderState.HasFlag(PlaceholderState.IN_SYNC))
			{
				// Because NOT_IN_SYNC is added here and RefreshInfo ORs in the info's in-sync
				// state afterwards, _state can hold both IN_SYNC and NOT_IN_SYNC when the two
				// sources disagree, and IsInSync and IsNotInSync are then both true.
				placeholderState |= PlaceholderState.NOT_IN_SYNC;
			}

			return placeholderState;
		}

		/// <summary>
		/// Refreshes the Placeholder Info of the placeholder file.
		/// </summary>
		private void RefreshInfo()
		{
			// Get the placeholder information
			_placeholderInfo = GetFullPlaceholderInfo(_path);

			// Parse selective sync state
			switch(_placeholderInfo.PinState)
			{
				// At most one pin flag is added per refresh; a value outside these five adds none,
				// leaving IsPinned, IsNotPinned and IsExcluded all false.
				case CF_PIN_STATE.CF_PIN_STATE_PINNED:
					_state |= PlaceholderState.PINNED;
					break;

				case CF_PIN_STATE.CF_PIN_STATE_UNSPECIFIED:
					// PINNED_UNSPECIFIED is the default state and onDisk files do not recieve the
					// CF_PIN_STATE_PINNED state after transfer.
					_state |= PlaceholderState.PINNED_UNSPECIFIED;
					break;

				case CF_PIN_STATE.CF_PIN_STATE_UNPINNED:
					_state |= PlaceholderState.UNPINNED;
					break;

				case CF_PIN_STATE.CF_PIN_STATE_EXCLUDED:
					_state |= PlaceholderState.EXCLUDED;
					break;

				case CF_PIN_STATE.CF_PIN_STATE_INHERIT:
					_state |= PlaceholderState.PINNED_INHERIT;
					break;
			}

			// Parse in-sync state
			switch(_placeholderInfo.InSyncState)
			{
				// These add to what FetchState derived from the find data; neither source can
				// remove a flag set by the other.
				case CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC:
					_state |= PlaceholderState.IN_SYNC;
					break;
				case CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC:
					_state |= PlaceholderState.NOT_IN_SYNC;
					break;
			}
		}

		/// <summary>
		/// Constructs a Placeholder file or directory object from a file.
		/// </summary>
		/// <param name="fileSystemEntryPath">Cloud sync folder file or directory to create a placeholder file or directory.</param>
		/// <returns>Placeholder object for the file or directory.</returns>
		/// <exception cref="FileNotFoundException">The file or directory does not exist.</exception>
		public static Placeholder FromEntry(string fileSystemEntryPath)
		{
			// Ensure that the file path is valid before doing further computations.
			fileSystemEntryPath = DataPathUtils.EnsureIsAbsolutePath(fileSystemEntryPath);

			// Only existence is checked here; whether the entry is a placeholder is first checked
			// when State, Identity or another lazy getter runs Refresh. File is tested before
			// Directory, so a file path always yields FILE.
			PlaceholderType type = File.Exists(fileSystemEntryPath)
				? PlaceholderType.FILE
				: Directory.Exists(fileSystemEntryPath)
					? PlaceholderType.DIRECTORY
					: PlaceholderType.NONE;

			if(type == PlaceholderType.NONE)
			{
				throw new FileNotFoundException(@"Placeholder file or directory not found",
				                                fileSystemEntryPath.Path());
			}

			return new Placeholder(fileSystemEntryPath, type);
		}

		/// <summary>
		/// Checks whether a file path is a Cloud Placeholder file.
		/// </summary>
		/// <remarks>
		/// https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfgetplaceholderstatefromfinddata
		/// </remarks>
		/// <param name="filePath">File system path to check.</param>
		/// <returns>bool: True if file path is a placeholder, otherwise false.</returns>
		public static bool IsPlaceholder(string filePath)
		{
			// Ensure that the file path is valid before doing further computations.
			filePath = DataPathUtils.EnsureIsAbsolutePath(filePath);

			// Quick return on not existing paths.
			if(!System.IO.Path.Exists(filePath))
			{
				// Missing paths return false before the find data is read.
				return false;
			}

			// IsPlaceholderFile is being checked here.
			var state = GetPlaceholderStateFromFindData(filePath);
			return IsStateValid(state);
		}

		/// <summary>
		/// Tries to get Identity of a File or Directory Placeholder.
		/// </summary>
		/// <param name="filePath">Cloud sync folder's File or Directory Placeholder path.</param>
		/// <param name="identity">The extracted identity of passed in File or Directory path.</param>
		/// <returns>Returns true if the extraction is successful and there's a non-empty identity
		/// of the File or Directory Placeholder.</returns>
		public static bool TryGetPlaceholderIdentity(string filePath, out Guid identity)
		{
			// Also false for placeholders whose identity is empty, unparsable or excluded, because
			// ParseIdentityFromInfo maps all three to Guid.Empty.
			return TryGetPlaceholderIdentityOrEmpty(filePath, out identity) && identity != Guid.Empty;
		}

		/// <summary>
		/// Tries to get Identity of a File or Directory Placeholder. Even if the passed <c>filePath</c> has
		/// an empty placeholder identity. In that case it'll store an empty GUID to <c>identity</c>.
		/// </summary>
		/// <param name="filePath">Cloud sync folder's File or Directory Placeholder path.</param>
		/// <param name="identity">
		/// The extracted identity of passed in File or Directory path.
		/// Will default to <see cref="Guid.Empty"/> if the identity is empty.
		/// </param>
		/// <returns>Returns true if the extraction is successful, even if the identity
		/// of the File or Directory Placeholder is empty.</returns>
		public static bool TryGetPlaceholderIdentityOrEmpty(string filePath, out Guid identity)
		{
			// Set first so every false return leaves Guid.Empty in identity.
			identity = Guid.Empty;

			// Ensure that the file path is valid before doing further computations.
			filePath = DataPathUtils.EnsureIsAbsolutePath(filePath);

			if(!System.IO.Path.Exists(filePath))
			{
				return false;
			}

			if(!IsPlaceholder(filePath))
			{
				return false;
			}

			try
			{
				// Any failure while reading or parsing the info, including a malformed identity
				// length, is turned into false with identity left as Guid.Empty.
				CF_PLACEHOLDER_STANDARD_INFO placeholderInfo = GetFullPlaceholderInfo(filePath);
				identity = ParseIdentityFromInfo(placeholderInfo);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Validates whether the placeholder state is valid.
		/// </summary>
		/// <param name="state">Placeholder state to validate.</param>
		/// <returns>False if an invalid state was passed or NONE. Otherwise returns true.</returns>
		private static bool IsStateValid(CF_PLACEHOLDER_STATE state)
		{
			// FromFileInformation (isPlaceholderFile) is false if GetPlaceholderStateFromFindData returns Placeholder None State or an Invalid State.
			return state != CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NO_STATES &&
			       state != CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_INVALID;
		}

		/// <summary>
		/// Sets the In-Sync Flag to a placeholder.
		/// </summary>
		/// <param name="filePath">Path to change the in-sync flag to.</param>
		/// <param name="syncState">InSyncState State.</param>
		private void SetPlaceholderInSyncState(string filePath, CF_IN_SYNC_STATE syncState)
		{
			_logger.Debug($"Attempting to update in-sync flag on '{filePath.Path()}' to {syncState}");

			CFNativeHelper.ObtainWriteDACHandleAndDo(filePath,
			                                         handle =>
			                                         {
				                                         var result = CldApi.CfSetInSyncState(handle, syncState,
					                                         CF_SET_IN_SYNC_FLAGS.CF_SET_IN_SYNC_FLAG_NONE, IntPtr.Zero);

				                                         if(result.Failed)
				                                         {
					                                         throw new PlaceholderException($"Failed to set sync state {syncState} on " +
					                                                                        $@"""{filePath.Path()}""", result);
				                                         }
			                                         },
			                                         nameof(SetPlaceholderInSyncState));
		}

		/// <summary>
		/// Sets the Selective Download State of a placeholder file.
		/// </summary>
		/// <param name="filePath">Path to change the hydration state to.</param>
		/// <param name="pinState">New Hydration State.</param>
		/// <param name="pinFlags">
		/// Flags to determine how pin state is internally applied.
		/// Has no effect if the object is a Placeholder file.
		/// </param>
		private static void SetPlaceholderPinState(string filePath, CF_PIN_STATE pinState, CF_SET_PIN_FLAGS pinFlags)
		{
			CFNativeHelper.ObtainAttributeReadHandleAndDo(filePath,
			                                              handle =>
			                                              {
				                                              _logger.Debug(
					                                              $"Attempting to update pin state on '{filePath.Path()}' to {pinState}");

				                                              var result = CldApi.CfSetPinState(handle, pinState, pinFlags, IntPtr.Zero);

				                                              if(result.Failed)
				                                              {
					                                              // Logged before the exception, so a failed pin
					                                              // change is recorded even when the caller handles
					                                              // the exception.
					                                              _logger.Info($"Failed to update pin state on '{filePath}' to {pinState}");

					                                              throw new PlaceholderException($"Failed to set pin state {pinState} on " +
					                                                                             $@"""{filePath.Path()}""", result);
				                                              }
			                                              },
			                                              nameof(SetPlaceholderPinState));
		}

		/// <summary>
		/// Gets complete information about a placeholder.
		/// </summary>
		/// <param name="path">File or directory path.</param>
		/// <returns>CF_PLACEHOLDER_STANDARD_INFO.</returns>
		private static CF_PLACEHOLDER_STANDARD_INFO GetFullPlaceholderInfo(string path)
		{
			// Reads the full standard info, including the identity bytes used by
			// ParseIdentityFromInfo.
			return CFNativeHelper.ObtainAttributeReadHandleAndDo(path,
			                                                     CldApi.CfGetPlaceholderInfo<CF_PLACEHOLDER_STANDARD_INFO>,
			                                                     nameof(GetFullPlaceholderInfo));
		}

		/// <summary>
		/// Get basic placeholder info.
		/// </summary>
		/// <param name="path">File or Directory path.</param>
		public static CF_PLACEHOLDER_BASIC_INFO GetBasicPlaceholderInfo(string path)
		{
			return CFNativeHelper.ObtainAttributeReadHandleAndDo(path,
			                                                     CldApi.CfGetPlaceholderInfo<CF_PLACEHOLDER_BASIC_INFO>,
			                                                     nameof(GetBasicPlaceholderInfo));
		}

		/// <summary>
		/// Gets a placeholder state from WIN_32_FIND_DATA.
		/// </summary>
		/// <remarks>https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfgetplaceholderstatefromfinddata</remarks>
		/// <param name="path">File or directory path from which to read the data.</param>
		/// <returns><see href="https://learn.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_placeholder_state">
		/// CF_PLACEHOLDER_STATE</see>. If the data is invalid returns <see cref="CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_INVALID"/>.</returns>
		private static CF_PLACEHOLDER_STATE GetPlaceholderStateFromFindData(string path)
		{
			WIN32_FIND_DATA findData = CFNativeHelper.GetFindData(path);

			return CldApi.CfGetPlaceholderStateFromFindData(findData);
		}

		/// <summary>
		/// Parses the <see cref="CF_PLACEHOLDER_STANDARD_INFO.FileIdentity"/> as string and converts it to a Guid.
		/// </summary>
		/// <param name="placeholderInfo">Placeholder Standard Info.</param>
		/// <returns>Parsed Guid or Empty if the identity is invalid.</returns>
		private static Guid ParseIdentityFromInfo(CF_PLACEHOLDER_STANDARD_INFO placeholderInfo)
		{
			// A missing or zero-length identity gives Guid.Empty without decoding.
			if(placeholderInfo.FileIdentity == null || placeholderInfo.FileIdentityLength == 0)
			{
				return Guid.Empty;
			}

			// File is excluded and does not belong to us anymore, identity may have changed since the
			// file is no longer managed by us.
			if(placeholderInfo.PinState == CF_PIN_STATE.CF_PIN_STATE_EXCLUDED)
			{
				// Checked before decoding, so an excluded placeholder reports Guid.Empty even when
				// it still stores a valid identity.
				return Guid.Empty;
			}

			// FileIdentityLength is in bytes and is treated as including one UTF-16 terminator,
			// which the -2 drops. For a 36-character GUID string the length is 74 and 72 bytes are
			// decoded. A length of 1 gives a negative count, and GetString throws instead of
			// returning Guid.Empty. Text that is not a GUID gives Guid.Empty.
			return Guid.TryParse(Encoding.Unicode.GetString(placeholderInfo.FileIdentity,
			                                                0,
			                                                (int)placeholderInfo.FileIdentityLength - 2),
			                     out Guid identity)
				? identity
				: Guid.Empty;
		}

		/// <summary>
		/// Converts the file identity in a pointer to a <see langword="string" />.
		/// </summary>
		/// <param name="identity">Cloud File Identity as <see langword="IntPtr" />.</param>
		/// <param name="identityLength">Cloud File Identity Length as <see langword="uint" />.</param>
		/// <returns></returns>
		public static string IdentityFromPointer(IntPtr identity, uint identityLength)
		{
			// A zero pointer returns null regardless of identityLength.
			if(identity == IntPtr.Zero)
			{
				return null;
			}

			// Length is divided by 2 to compensate for char size in UTF-16 and then 1 is never consumed.
			return Marshal.PtrToStringUni(identity, (int)(identityLength / 2) - 1);
		}
	}
}
