/*
 * Reads a placeholder's state for a full path, rejecting null, empty or whitespace paths with
 * ArgumentException first.
 */
using System;

namespace TorneTor.CloudFilterAPI.Placeholders;

public class PlaceholderStateResource : IPlaceholderStateResource
{
    /// <inheritdoc />
    public PlaceholderState FetchState(string fullPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullPath);
        return Placeholder.FetchState(fullPath);
    }
}
