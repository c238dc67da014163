/*
 * Lists the share target kinds NONE, USER and GROUP that are passed to
 * UpdateRightsByBackendIdAsync.
 */
namespace TorneTor.Persistence.Registry
{
    public enum RightsShareTargetType
    {
        /// <summary>
        /// No explicit values, so NONE is 0 and the default.
        /// </summary>
        NONE,
        USER,
        GROUP
    }
}
