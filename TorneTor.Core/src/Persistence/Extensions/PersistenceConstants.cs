namespace TorneTor.Persistence.Extensions;

public static class PersistenceConstants
{
    /// <summary>
    /// Marker put into the name of a document that has to be kept apart from its conflicting
    /// version under a name of its own.
    /// </summary>
    public const string FILE_NAME_EXCEPTION = "_exception";
}
