/*
 * Thrown when a database version is below the minimum, has no update path to the target, or fails
 * to migrate.
 */
using System;

namespace TorneTor.Persistence.Db.Update
{
    [Serializable]
    public class UnsupportedDatabaseVersionException : Exception
    {
        public UnsupportedDatabaseVersionException() { }
        public UnsupportedDatabaseVersionException(string message) : base(message) { }
        public UnsupportedDatabaseVersionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
