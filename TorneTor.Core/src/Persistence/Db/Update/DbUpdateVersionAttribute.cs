/*
 * Marks a class as a database update script and gives its sequence number. Because Inherited is
 * false, a derived class needs its own attribute.
 */
namespace TorneTor.Persistence.Db.Update
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class DbUpdateVersionAttribute : Attribute
    {
        public int SequenceNumber { get; private set; }

        public DbUpdateVersionAttribute(int sequenceNumber)
        {
            SequenceNumber = sequenceNumber;
        }
    }
}
