/*
 * Thrown when a versioned update type does not derive from DbUpdate. It has the usual three
 * exception constructors.
 */
namespace TorneTor.Persistence.Db.Update
{
    [Serializable]
    public class InvalidUpdateTypeException : Exception
    {
        public InvalidUpdateTypeException() { }
        public InvalidUpdateTypeException(string message) : base(message) { }
        public InvalidUpdateTypeException(string message, Exception innerException) : base(message, innerException) { }
    }
}
