namespace TorneTor.Model.ChangeTracking
{
    /// <summary>
    /// The bits of a flag enum property that were added and removed since the changes were last
    /// reset, as the 64 bits of the enum value.
    /// </summary>
    public class FlagsChange
    {
        public long BitsAdded { get; internal set; }

        public long BitsRemoved { get; internal set; }
    }
}
