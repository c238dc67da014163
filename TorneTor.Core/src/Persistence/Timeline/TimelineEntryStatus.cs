/*
 * Lists five states a timeline entry can hold; NEW is the enum's default value zero.
 */
namespace TorneTor.Persistence.Timeline;

public enum TimelineEntryStatus
{
    NEW,
    STARTED,
    FINISHED,
    SKIPPED,
    FAILED
}
