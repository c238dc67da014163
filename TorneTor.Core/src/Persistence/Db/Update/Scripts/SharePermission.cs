namespace TorneTor.Persistence.Db.Update.Scripts
{
    /// <summary>
    /// Share type written by DB version 19 for the rows of owned entries. Its value is the one of
    /// RightsShareTargetType.USER, the share type owner rights have since.
    /// </summary>
    public enum SharePermission
    {
        INVALID = 1
    }
}
