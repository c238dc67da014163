/*
 * Exception for Cloud Files API failures that keeps the affected file path and HRESULT, when
 * known, as properties and also appends them to its message.
 */
using System;
using Vanara.PInvoke;

namespace TorneTor.CloudFilterAPI.Placeholders;

/// <summary>Represents errors occurring during Windows Cloud Files API calls.</summary>
/// <inheritdoc/>
public sealed class PlaceholderException : Exception
{
    public HRESULT? Result { get; }
    public string FilePath { get; }
    public PlaceholderException(string message, string filePath, Exception innerException) : this(message, filePath, default, innerException) { }
    private PlaceholderException(string message, string filePath, HRESULT? result) : this(message, filePath, result, default) { }
    /// <summary>
    /// Each suffix is added only when its value is present, for example a message "Create failed"
    /// with both a path and a result becomes: Create failed ("path"): result.
    /// </summary>
    public PlaceholderException(string message, string filePath = default, HRESULT? result = default, Exception innerException = default) : base(message + (filePath != default ? $" (\"{Utils.Obfuscator.Path(filePath)}\")" : string.Empty) + (result.HasValue ? $": {result}" : ""), innerException)
    {
        FilePath = filePath;
        Result = result;
    }

    /// <summary>
    /// Reaches the private constructor, which leaves FilePath null and omits the path suffix from
    /// the message.
    /// </summary>
    public PlaceholderException(string message, HRESULT? result) : this(message, default, result) { }
}
