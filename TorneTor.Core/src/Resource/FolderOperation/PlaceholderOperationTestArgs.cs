namespace TorneTor.Resource.FolderOperation;

/// <summary>
/// Arguments for triggering a placeholder state test operation.
/// </summary>
/// <param name="OperationType">The type of operation to simulate.</param>
/// <param name="SourcePath">Source path for the operation (e.g., place to modify).</param>
/// <param name="DestinationPath">Optional destination for move/rename operations.</param>
/// <param name="ProcessName">Optional process name to simulate as the source.</param>
public readonly record struct PlaceholderOperationTestArgs(
    PlaceholderOperation OperationType,
    string SourcePath,
    string DestinationPath,
    string ProcessName
)
{
    /// <summary>
    /// The type of operation.
    /// </summary>
    public PlaceholderOperation OperationType { get; init; } = OperationType;

    /// <summary>
    /// The source path for the operation.
    /// </summary>
    public string SourcePath { get; init; } = SourcePath;

    /// <summary>
    /// The destination path for move/rename operations.
    /// </summary>
    public string DestinationPath { get; init; } = DestinationPath;

    /// <summary>
    /// Optional process name to simulate as the source of the operation.
    /// </summary>
    public string ProcessName { get; init; } = ProcessName;

    /// <summary>
    /// Creates test args from a request.
    /// </summary>
    public static PlaceholderOperationTestArgs FromRequest(RequestPlaceholderOperationTest request)
    {
        // ProcessName is always null here, so args built from a request never name a process to
        // simulate as the source. Operation and paths are passed through without checks, so an
        // empty or null DestinationPath reaches the test args unchanged.
        return new PlaceholderOperationTestArgs(
            request.Operation,
            request.SourcePath,
            request.DestinationPath,
            null);
    }
}
