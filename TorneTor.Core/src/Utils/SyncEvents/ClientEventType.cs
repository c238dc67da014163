namespace TorneTor.Utils.SyncEvents
{
    /// <summary>
    /// Events raised by the client, such as locking.
    /// </summary>
    public enum ClientEventType
    {
        LOCK,

        UNLOCK,

        /// <summary>
        /// An entry was created by the client.
        /// </summary>
        CREATED,
    }
}
