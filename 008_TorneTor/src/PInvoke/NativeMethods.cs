using System;
using System.Runtime.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.PInvoke
{
	/// <summary>
	/// Cloud Filter API functions the project declares itself.
	/// </summary>
	public static class NativeMethods
	{
		/// <summary>
		/// Dehydrates <paramref name="Length"/> bytes of the placeholder from <paramref name="StartingOffset"/>;
		/// a length of -1 means up to the end of the file.
		/// </summary>
		/// <remarks>https://learn.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfdehydrateplaceholder</remarks>
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfDehydratePlaceholder(SafeHCFFILE FileHandle, long StartingOffset, long Length,
			CF_DEHYDRATE_FLAGS DehydrateFlags, IntPtr Overlapped = default);
	}
}
