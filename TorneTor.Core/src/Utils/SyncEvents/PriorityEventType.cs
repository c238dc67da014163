namespace TorneTor.Utils.SyncEvents
{
    /// <summary>
    /// Events that require the user intervening to be handled
    /// </summary>
    public enum PriorityEventType
    {
        CONFIRM_UPLOAD,

        CONFLICT,

        ERROR
    }
}
