/*
 * PlaceholderState is a bit-flag set, so FetchState can report several states at once, for example
 * PINNED | IN_SYNC = 66. Value 1 is unused, and NONE (0) means no flag. PlaceholderType separates
 * files from directories.
 */
using Vanara.PInvoke;

namespace TorneTor.CloudFilterAPI.Placeholders;

[Flags]
public enum PlaceholderState
{
	NONE                        = 0,
	PINNED                      = 2,
	UNPINNED                    = 4,
	EXCLUDED                    = 8,
	PINNED_INHERIT              = 16,
	PINNED_UNSPECIFIED          = 32,
	IN_SYNC                     = 64,
	NOT_IN_SYNC                 = 128,
	SYNC_ROOT                   = 256,
	ESSENTIAL_PROP_PRESENT      = 512,
	PARTIAL                     = 1024,
	PARTIALLY_ON_DISK           = 2048,
	INVALID                     = 4096
}

public enum PlaceholderType
{
	NONE = 0,
	FILE = 1,
	DIRECTORY = 2
}

public interface IPlaceholderStateResource
{
	PlaceholderState FetchState(string fullPath);
}
