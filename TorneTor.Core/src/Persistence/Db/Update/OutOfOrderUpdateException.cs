/*
 * Thrown when update sequence numbers skip or repeat a version between the current version and the
 * target. It has the usual constructors.
 */
namespace TorneTor.Persistence.Db.Update
{
    [Serializable]
    public class OutOfOrderUpdateException : Exception
    {
        public OutOfOrderUpdateException() { }
        public OutOfOrderUpdateException(string message) : base(message) { }
        public OutOfOrderUpdateException(string message, Exception innerException) : base(message, innerException) { }
    }
}
