/*
 * Declares an asynchronous, optionally recursive directory crawl that returns FileSystemEvent
 * items.
 */
using TorneTor.FileSystem.Util;

namespace TorneTor.FileSystem.Local;

public interface ILocalFileCrawler
{ 
	Task<IList<FileSystemEvent>> GetCrawledEventsAsync(string directoryPath, bool recursive, CancellationToken cToken);
}
