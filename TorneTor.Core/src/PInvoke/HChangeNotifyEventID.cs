/*
 * Shell change-notification event IDs as a Flags enum, so events combine with bitwise OR;
 * SHCNE_ALLEVENTS, 0x7FFFFFFF, sets every bit except the sign bit.
 */
using System;

namespace TorneTor.PInvoke
{
	[Flags]
	public enum HChangeNotifyEventID
	{
		SHCNE_ALLEVENTS = 0x7FFFFFFF,
		SHCNE_ASSOCCHANGED = 0x08000000,
		SHCNE_ATTRIBUTES = 0x00000800,
		SHCNE_CREATE = 0x00000002,
		SHCNE_DELETE = 0x00000004,
		SHCNE_MKDIR = 0x00000008,
		SHCNE_RMDIR = 0x00000010,
		SHCNE_RENAMEFOLDER = 0x00020000,
		SHCNE_RENAMEITEM = 0x00000001,
		SHCNE_UPDATEDIR = 0x00001000,
		SHCNE_UPDATEITEM = 0x00002000,
		SHCNE_UPDATEIMAGE = 0x00008000,
		SHCNE_DRIVEREMOVED = 0x00000080
	}
}
