/*
 * Marker exception with the three standard Exception constructors and no members of its own.
 */
using System;

namespace TorneTor.Persistence.Db.Update
{
    [Serializable()]
    public class CorruptedDatabaseException : Exception
    {
        public CorruptedDatabaseException() : base() { }
        public CorruptedDatabaseException(string message) : base(message) { }
        public CorruptedDatabaseException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
