using System;
using System.Collections.Generic;
using TorneTor.Model.Registry;

namespace TorneTor.CloudFilterAPI.Shell;

/// <param name="MessageFormatParams">
/// Arguments have to be stored in the specific order required by the resource messages since they are applied
/// via string.Format.
/// </param>
public readonly record struct CustomPlaceholderStateInfo(IconStatus Status, Dictionary<IconStatus, object[]> MessageFormatParams)
{
    /// <summary>
    /// A message without placeholders needs no entry. On a default instance the dictionary is null,
    /// and this call throws.
    /// </summary>
    public object[] GetAdditionalMessageFormatParams(IconStatus status)
    {
        if (!MessageFormatParams.TryGetValue(status, out object[]? formatArguments))
        {
            return Array.Empty<object>();
        }

        return formatArguments;
    }
}
