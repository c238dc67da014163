using System;

namespace TorneTor.Rest.Exceptions
{
    /// <summary>
    /// A failure that is expected to pass: the caller pauses and tries the change again later.
    /// </summary>
    [Serializable]
    public class TemporaryException : Exception
    {
        public TemporaryException(string message) : base(message)
        {
        }

        public TemporaryException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The server answered 429. A temporary failure, so the upload service pauses on it; it pauses
    /// for RetryAfter when the server sent a Retry-After header.
    /// </summary>
    [Serializable]
    public class TooManyRequestsException : TemporaryException
    {
        public TimeSpan? RetryAfter { get; }

        public TooManyRequestsException(string message, TimeSpan? retryAfter) : base(message)
        {
            RetryAfter = retryAfter;
        }
    }
}
