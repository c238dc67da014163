/*
 * Declares file system helpers: existence and size queries, creating, moving, copying and deleting
 * files and directories, enumeration, attributes and hiding, disk-space and drive-type queries,
 * text reading and writing, and I/O operations run with retries. Exists also accepts a
 * RegistryEntry instead of a path.
 */
using System.Collections.Generic;
using TorneTor.Persistence.Registry;
using Vanara.PInvoke;

namespace TorneTor.FileSystem.Util;

public interface IFileUtils
{
	bool PathExists(string filePath);

	bool DirectoryExists(string filePath);

	bool FileExists(string filePath);

	long GetFileSize(string filePath);

	void CreateDirectory(string directoryPath);

	void DeleteDirectory(string directoryPath, bool recursive, CancellationToken cToken);

	void MoveDirectory(string src, string dst);

	void DeleteFile(string filePath);

	void MoveFileToRecycleBin(string filePath);

	void MoveFile(string src, string dst);

	void MoveAndReplaceFile(string src, string dst);

	void CopyFileAndReplace(string src, string dst);

	/// <summary>
	/// Either timestamp may be null.
	/// </summary>
	void SetFileTime(string filePath, DateTime? creationDate, DateTime? lastWrite);

	string[] GetFiles(string directoryPath, string searchPattern);

	bool IsDocumentLocked(string filePath);

	IEnumerable<FileSystemInfo> EnumerateAllFileSystemInfos(string directoryPath);

	IEnumerable<string> EnumerateFiles(string directoryPath);

	string[] GetAllFileSystemEntries(string directoryPath);

	string[] GetFileSystemEntries(string directoryPath);

	string[] GetDirectories(string directoryPath, string searchPattern, EnumerationOptions searchOptions);

	/// <summary>
	/// Renames come as a dictionary, so no key can repeat; the next member handles a single source
	/// and destination pair.
	/// </summary>
	Task RenameDirectoriesAtomicallyAsync(Dictionary<string, string> directoryRenames, CancellationToken cToken);

	Task RenameDirectoryAtomicallyAsync(string srcPath, string dstPath, CancellationToken cToken);

	bool Exists(RegistryEntry entry);

	/// <summary>
	/// Returns free space as a long here, while GetTotalFreeSpaceInGb returns it as a double in
	/// gigabytes.
	/// </summary>
	long FreeDiskSpaceAtPath(string path);

	/// <summary>
	/// Two retry overloads take an explicit retry count and a delay in milliseconds, and two do
	/// not; the generic pair runs an async Func that receives the cancellation token and returns
	/// its result.
	/// </summary>
	Task PerformIOOpWithRetryAsync(Action operation, int numRetries, int delayBetweenRetriesMs, CancellationToken cToken);

	Task PerformIOOpWithRetryAsync(Action operation, CancellationToken cToken);

	Task<T> PerformIOOpWithRetryAsync<T>(Func<CancellationToken, Task<T>> operation, int numRetries, int delayBetweenRetriesMs, CancellationToken cToken);

	Task<T> PerformIOOpWithRetryAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cToken);

	Task<string> FileReadAllTextAsync(string filePath, CancellationToken cToken);

	void FileWriteAllText(string filePath, string textContent);

	void DeleteConflictFiles(RegistryEntry registryEntry);

	bool IsDirectoryAccessible(string directoryPath);

	bool IsNtfs(string path);

	bool IsNetworkDrive(string directoryPath);

	double GetTotalFreeSpaceInGb(string path);

	/// <summary>
	/// Returns Vanara's FileFlagsAndAttributes, while GetDirectoryAttributes returns the .NET
	/// FileAttributes type.
	/// </summary>
	FileFlagsAndAttributes GetAttributes(string path);

	FileAttributes GetDirectoryAttributes(string directoryPath);

	void HideDirectory(string directoryPath);

	string GetFirstExistingDirectoryPathSegment(string directoryPath);

	void AutoDeleteDirectory(string directoryPath, CancellationToken cToken);
}
