namespace TorneTor.Utils.SyncEvents
{
    /// <summary>
    /// Events raised by the client for locking.
    /// </summary>
    public enum ClientEventType
    {
        LOCK,

        UNLOCK,
    }
}
