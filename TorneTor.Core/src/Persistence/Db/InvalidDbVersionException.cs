/*
 * Marker exception with the three standard Exception constructors and no members of its own.
 */
using System;

namespace TorneTor.Persistence.Db
{
    [Serializable()]
    public class InvalidDbVersionException : Exception
    {
        public InvalidDbVersionException() : base() { }
        public InvalidDbVersionException(string message) : base(message) { }
        public InvalidDbVersionException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
