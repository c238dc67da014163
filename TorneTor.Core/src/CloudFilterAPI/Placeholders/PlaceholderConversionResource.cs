using System;
using System.Runtime.InteropServices;
using Vanara.InteropServices;
using Vanara.PInvoke;
using TorneTor.FileSystem.Exceptions;
using TorneTor.FileSystem.Util;
using TorneTor.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Placeholders
{
	/// <summary>
	/// Implements the <see cref="IPlaceholderConversionResource"/> interface to provide methods for converting
	/// normal file system entries to Cloud Sync Provider placeholders.
	/// </summary>
	public sealed class PlaceholderConversionResource : IPlaceholderConversionResource
	{
		public PlaceholderConversionResource(IFileUtils fileUtils)
		{
			_fileUtils = fileUtils;
		}

		/// <summary>
		/// Converts a file or directory to a placeholder file or directory.
		/// </summary>
		/// <param name="fileSystemEntryPath">File or directory to convert to a placeholder.</param>
		/// <param name="fileIdentity">
		/// Cloud file identity of the placeholder.
		/// </param>
		/// <param name="conversionFlags">
		/// Conversion type flags as <see cref="CF_CONVERT_FLAGS"/>.
		/// </param>
		/// <exception cref="PathNotFoundException">File system entry was not found.</exception>
		/// <exception cref="PlaceholderException">The file or directory could not be converted.</exception>
		/// <exception cref="InvalidOperationException">The dehydration flag was passed.</exception>
		public void ConvertToPlaceholder(string fileSystemEntryPath,
		                                 string fileIdentity,
		                                 CF_CONVERT_FLAGS conversionFlags)
		{
			// Checked before any handle is opened, so a rejected call leaves the entry untouched.
			if(conversionFlags.HasFlag(CF_CONVERT_FLAGS.CF_CONVERT_FLAG_DEHYDRATE))
			{
				throw new InvalidOperationException(
					"Dehydration during conversion is not allowed. Convert first, then dehydrate in a separate call.");
			}

			// The existence and placeholder checks run inside the callback, after the handle is
			// obtained.
			CFNativeHelper.ObtainWriteDACHandleAndDo(fileSystemEntryPath,
			                                         handle => DoConvertToPlaceholder(handle,
			                                                                          fileSystemEntryPath,
			                                                                          fileIdentity,
			                                                                          conversionFlags),
			                                         nameof(ConvertToPlaceholder));
		}

		/// <summary>
		/// Converts a normal file system entry to a cloud filter API placeholder.
		/// </summary>
		/// <param name="handle">File handle to the normal file system entry.</param>
		/// <param name="path">Path to the normal file system entry.</param>
		/// <param name="fileIdentity">
		/// Cloud file identity of the placeholder.
		/// </param>
		/// <param name="conversionFlags">
		/// Conversion type flags as <see cref="CF_CONVERT_FLAGS"/>.
		/// </param>
		/// <remarks>https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfconverttoplaceholder</remarks>
		private void DoConvertToPlaceholder(HFILE handle,
		                                    string path,
		                                    string fileIdentity,
		                                    CF_CONVERT_FLAGS conversionFlags)
		{
			if(_fileUtils.PathExists(path) == false)
			{
				throw new PathNotFoundException(path);
			}

			// An entry that is already a placeholder is left as is, without error, and
			// fileIdentity is not applied to it.
			if(Placeholder.IsPlaceholder(path))
			{
				return;
			}

			// The byte length passed is the UTF-16 buffer size, which the identity readers in
			// Placeholder treat as including one terminating character.
			using var idSafeString = new SafeCoTaskMemString(fileIdentity, CharSet.Unicode);
			// The USN returned by the conversion is discarded.
			var result =
				CldApi.CfConvertToPlaceholder(handle, (IntPtr)idSafeString, (uint)idSafeString.Size, conversionFlags, out _, IntPtr.Zero);
			if(result.Failed)
			{
				throw new PlaceholderException($@"Failed to convert ""{path}"" to placeholder", result);
			}
		}

		/// <summary>
		/// File system utilities.
		/// </summary>
		private readonly IFileUtils _fileUtils;
	}

	/// <summary>
	/// Native CF_PLACEHOLDER_CREATE_INFO as C# record.
	/// </summary>
	/// <param name="CldApiInfo">Creation Info for the native <c>Cloud API</c>.</param>
	/// <param name="FileIdentity">
	/// File Identity to be used. Optional only if <c>CF_PLACEHOLDER_CREATE_FLAGS</c> do not contain any
	/// flags indicating the presence of a file identity.
	/// </param>
	public sealed record PlaceholderCreateInfo(CF_PLACEHOLDER_CREATE_INFO CldApiInfo,
	                                           SafeCoTaskMemString FileIdentity) : IDisposable
	{
		/// <inheritdoc />
		public void Dispose()
		{
			// Frees the identity buffer; a FileIdentity pointer inside CldApiInfo that refers to
			// it must not be used after this.
			FileIdentity?.Dispose();
		}
	}
}
