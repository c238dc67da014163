/*
 * Serializable exception for missing registry data, offering the standard constructors: none, a
 * message, or a message with an inner exception.
 */
using System;

namespace TorneTor.Service.Download.Exceptions
{
    [Serializable]
    public class RegistryDataNotFoundException : Exception
    {
        public RegistryDataNotFoundException() { }
        public RegistryDataNotFoundException(string message) : base(message) { }
        public RegistryDataNotFoundException(string message, Exception inner) : base(message, inner) { }
    }
}
