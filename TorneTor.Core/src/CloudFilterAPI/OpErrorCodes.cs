/*
 * Each non-zero code sets the ERROR_CODE_MASK bit 0x40000000; for example, 0x40000002 is the mask
 * plus 2.
 */
namespace TorneTor.CloudFilterAPI;

public enum OpErrorCodes : uint
{
	NONE                        = 0,
	INSUFFICIENT_DISK_SPACE     = 0x40000001,
	DISK_QUOTA_EXCEEDED         = 0x40000002,
	ERROR_CODE_MASK             = 0x40000000
}
