/*
 * Exception for cloud provider failures: the message carries the failing result's text and HResult
 * holds its numeric code, so callers can filter on it.
 */
using System;
using Vanara.PInvoke;

namespace TorneTor.CloudFileSystem
{
    public class CloudProviderException: Exception
    {
        public CloudProviderException(string message, Vanara.PInvoke.HRESULT result) : base(message + ": " + result.ToString())
        {
            base.HResult = (int)result;
        }

        protected CloudProviderException(string message, Exception innerException) : base(message + ": " + innerException.Message, innerException)
        {
            base.HResult = innerException.HResult;
        }
    }
}
