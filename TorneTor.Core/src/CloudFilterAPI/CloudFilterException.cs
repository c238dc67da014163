/*
 * Exception for Cloud Filter failures. The HRESULT constructor appends the code to the message and
 * stores it in HResult.
 */
using Vanara.PInvoke;

namespace TorneTor.CloudFilterAPI;

public class CloudFilterException : Exception
{
    public CloudFilterException(string message, HRESULT hResult)
        : base($"{message}: {hResult}")
    {
        HResult = (int)hResult;
    }

    public CloudFilterException(string message) : base(message)
    {
    }
}
