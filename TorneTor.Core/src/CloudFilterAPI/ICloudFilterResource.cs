namespace TorneTor.CloudFilterAPI;

public interface ICloudFilterResource
{
	/// <summary>
	///    This flag is being set if the sync folder was not deleted, but the
	///    registry entries are deleted.
	///
	///    If this flag is set, the cloud filter connection must be registered.
	/// </summary>
	bool ForceReRegisterSyncRoot { get; set; }

	/// <summary>
	/// Sets up the cloud filter; when ForceReRegisterSyncRoot is set the sync root is registered
	/// again.
	/// </summary>
	Task InitAsync(CancellationToken cToken);

	/// <summary>
	/// Tears down what InitAsync set up.
	/// </summary>
	void Cleanup();
}
