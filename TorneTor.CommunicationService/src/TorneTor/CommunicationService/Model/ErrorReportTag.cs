/*
 * Tags for error reports; implicit values follow declaration order, starting at zero.
 */
namespace TorneTor.CommunicationService.Model
{
    public enum ErrorReportTag
    {
        INCORRECT_SHUTDOWN,     // 0
        EXCEPTION,              // 1
        USER_FEEDBACK,          // 2
    }
}
