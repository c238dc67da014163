using System;
using System.Runtime.InteropServices;

namespace TorneTor.PInvoke
{
	/// <summary>
	/// Tells Explorer about changes it cannot observe itself, so it re-reads the item.
	/// </summary>
	public static class NativeExplorerApiInteraction
	{
		/// <summary>
		/// uFlags: the items are given as wide-character paths.
		/// </summary>
		private const uint SHCNF_PATHW = 0x0005;

		/// <summary>
		/// Announces that the attributes of the file or directory at the path changed.
		/// </summary>
		public static void NotifyAttributesChanged(string path)
		{
			SHChangeNotify(HChangeNotifyEventID.SHCNE_ATTRIBUTES, SHCNF_PATHW, path, IntPtr.Zero);
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern void SHChangeNotify(HChangeNotifyEventID wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);
	}
}
