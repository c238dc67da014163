using System;
using System.Runtime.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.PInvoke
{
	/// <summary>
	/// Cloud Filter API functions the client declares itself.
	/// </summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// Dehydrates the byte range of a placeholder file opened with an oplock (cfapi.h). A length
		/// of -1 runs to the end of the file. Without an overlapped structure the call is synchronous.
		/// </summary>
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfDehydratePlaceholder(SafeHCFFILE FileHandle, long StartingOffset, long Length,
			CF_DEHYDRATE_FLAGS DehydrateFlags, IntPtr Overlapped = default);
	}
}
