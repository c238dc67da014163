/*
 * Declares a disposable watcher started on a sync directory, with timed waiting, pausing, resuming
 * and stopping.
 */
namespace TorneTor.FileSystem.Local;

public interface ILocalFileSystemWatcher : IDisposable
{
	void Start(string syncDir);

	void AwaitNext(int timeout);

	void Stop();

	void Pause();

	void Resume();
}
