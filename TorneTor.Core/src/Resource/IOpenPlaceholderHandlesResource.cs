/*
 * Tracks placeholder open and close events by full path, each with an image path, and answers
 * queries by how long handles have been open or closed.
 */
using System;

namespace TorneTor.Resource;

public interface IOpenPlaceholderHandlesResource
{

    void OnOpenPlaceholder(string fullPath, string openingImagePath);

    void OnClosePlaceholder(string fullPath, string closingImagePath);

    PlaceholderHandle[] GetHandlesOpenForAtLeast(TimeSpan openTime);

    /// <summary>
    /// Uses the same kind of TimeSpan threshold that GetHandlesClosedForAtLeast uses for its query.
    /// </summary>
    void ClearHandlesClosedForAtLeast(TimeSpan closedTime);

    bool HasHandleForFile(string filePath);

    PlaceholderHandle[] AllHandles { get; }

    PlaceholderHandle[] GetHandlesClosedForAtLeast(TimeSpan closedTime);
}
