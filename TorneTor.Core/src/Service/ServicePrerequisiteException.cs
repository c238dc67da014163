/*
 * Exception type carrying only a message and an optional inner exception, with the three standard
 * constructors and no extra state.
 */
using System;

namespace TorneTor.Service
{
    [Serializable]
    public class ServicePrerequisiteException : Exception
    {
        public ServicePrerequisiteException() { }
        public ServicePrerequisiteException(string message) : base(message) { }
        public ServicePrerequisiteException(string message, Exception innerException) : base(message, innerException) { }
    }
}
