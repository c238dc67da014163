/*
 * Lists thumbnail availability states; each OriginalName attribute gives the member's protobuf
 * enum value name.
 */
using Google.Protobuf.Reflection;

public enum ThumbnailState
{
    [OriginalName("TS_UNAVAILABLE")] TsUnavailable = 0,
    [OriginalName("TS_LOCAL_AVAILABLE")] TsLocalAvailable = 1,
    [OriginalName("TS_REMOTE_AVAILABLE")] TsRemoteAvailable = 2,
    [OriginalName("TS_NOT_YET_AVAILABLE")] TsNotYetAvailable = 3
}
