using Vanara.PInvoke;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using static Vanara.PInvoke.Ole32;

namespace TorneTor.PInvoke.Shell
{
	/// <summary>
	/// COM dual interface. The GUID and every DispId must match the registered interface exactly,
	/// or late-bound calls will reach the wrong member.
	/// </summary>
	[ComImport, Guid("D30C1661-CDAF-11d0-8A3E-00C04FC9E26E"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IWebBrowser2
	{
		[DispId(100)]
		void GoBack();

		[DispId(101)]
		void GoForward();

		[DispId(102)]
		void GoHome();

		[DispId(103)]
		void GoSearch();

		/// <summary>
		/// Optional VARIANT parameters are passed by ref. A null object is marshalled as an empty
		/// variant.
		/// </summary>
		[DispId(104)]
		void Navigate([In, MarshalAs(UnmanagedType.BStr)] string URL, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Flags, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object TargetFrameName, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object PostData, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Headers);

		/// <summary>
		/// DispId -550 is the standard refresh dispatch ID. Refresh2 below takes a refresh level.
		/// </summary>
		[DispId(-550)]
		void Refresh();

		[DispId(105)] // refresh(VARIANT Level)
		void Refresh2([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Level);

		[DispId(106)]
		void Stop();

		/// <summary>
		/// Each property getter and setter repeats its property's DispId so that both accessors
		/// dispatch to the same member.
		/// </summary>
		[DispId(200)]
		object Application { [DispId(200)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

		[DispId(201)]
		object Parent { [DispId(201)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

		[DispId(202)]
		object Container { [DispId(202)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

		[DispId(203)]
		object Document { [DispId(203)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

		[DispId(204)]
		bool TopLevelContainer { [DispId(204)] get; }

		[DispId(205)]
		string Type { [DispId(205)] [return: MarshalAs(UnmanagedType.BStr)] get; }


		[DispId(206)]
		int Left
		{
			[DispId(206)] get;
			[DispId(206)] [param: In] set;
		}


		[DispId(207)]
		int Top
		{
			[DispId(207)] get;
			[DispId(207)] [param: In] set;
		}


		[DispId(208)]
		int Width
		{
			[DispId(208)] get;
			[DispId(208)] [param: In] set;
		}


		[DispId(209)]
		int Height
		{
			[DispId(209)] get;
			[DispId(209)] [param: In] set;
		}

		[DispId(210)]
		string LocationName { [DispId(210)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(211)]
		string LocationURL { [DispId(211)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(212)]
		bool Busy { [DispId(212)] get; }

		[DispId(300)]
		void Quit();

		[DispId(301)]
		void ClientToWindow([In, Out] ref int pcx, [In, Out] ref int pcy);

		/// <summary>
		/// vtValue is marshalled as a VARIANT, so any type that can be converted to a VARIANT can
		/// be stored under the name Property.
		/// </summary>
		[DispId(302)]
		void PutProperty([In, MarshalAs(UnmanagedType.BStr)] string Property, [In, MarshalAs(UnmanagedType.Struct)] object vtValue);

		/// <summary>
		/// Returns a VARIANT. If nothing was stored under the name, the result is whatever the
		/// browser returns.
		/// </summary>
		[DispId(303)]
		[return: MarshalAs(UnmanagedType.Struct)]
		object GetProperty([In, MarshalAs(UnmanagedType.BStr)] string Property);

		[DispId(0)]
		string Name { [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		/// <summary>
		/// The window handle is exposed as a 32-bit int.
		/// </summary>
		[DispId(-515)]
		int HWND { [DispId(-515)] get; }

		[DispId(400)]
		string FullName { [DispId(400)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(401)]
		string Path { [DispId(401)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(402)]
		bool Visible
		{
			[DispId(402)] get;
			[DispId(402)] [param: In] set;
		}

		[DispId(403)]
		bool StatusBar
		{
			[DispId(403)] get;
			[DispId(403)] [param: In] set;
		}

		[DispId(404)]
		string StatusText
		{
			[DispId(404)] [return: MarshalAs(UnmanagedType.BStr)] get;
			[DispId(404)] [param: In, MarshalAs(UnmanagedType.BStr)] set;
		}

		/// <summary>
		/// Unlike the other bar properties, ToolBar is an int rather than a bool.
		/// </summary>
		[DispId(405)]
		int ToolBar
		{
			[DispId(405)] get;
			[DispId(405)] [param: In] set;
		}

		[DispId(406)]
		bool MenuBar
		{
			[DispId(406)] get;
			[DispId(406)] [param: In] set;
		}

		[DispId(407)]
		bool FullScreen
		{
			[DispId(407)] get;
			[DispId(407)] [param: In] set;
		}

		/// <summary>Navigates to a resource identified by a URL.</summary>
		/// <param name="URL">URL to navigate to.</param>
		/// <param name="Flags">
		/// <para>Pointer to a VARIANT of type <c>VT_I4</c> or <c>VT_BYREF|VT_I4</c> that specifies one of the following flags
		/// that control the object's navigation.</para>
		/// <para><c>navOpenInNewWindow</c> (1) - The URL opens in a new window.</para>
		/// <para><c>navNoHistory</c> (2) - The URL does not add to history.</para>
		/// <para><c>navNoReadFromCache</c> (4) - Does not read from cache.</para>
		/// <para><c>navNoWriteToCache</c> (8) - Does not write to cache.</para>
		/// <para><c>navAllowAutosearch</c> (&#x10;) - Not implemented.</para>
		/// <para><c>navBrowserBar</c> (32) - Not implemented.</para>
		/// <para><c>navHyperlink</c> (64) - Not implemented.</para>
		/// <para><c>navEnforceRestricted</c> (128) - Not implemented.</para>
		/// <para><c>navNewWindowsManaged</c> (&#x100;) - IE6. Notifies host that this is a new top-level window, for cookie manager
		/// purposes.</para>
		/// <para><c>navUntrustedForDownload</c> (&#x200;) - IE6. Identifies this navigation as coming from an untrusted source and
		/// may block this navigation.</para>
		/// <para><c>navTrustedForActiveX</c> (&#x400;) - IE6. Notifies host that this navigation is occurring in a window that has
		/// ActiveX elements hosted in it.</para>
		/// <para><c>navOpenInNewTab</c> (&#x800;) - IE7. Opens URL in new tab.</para>
		/// <para><c>navOpenInBackgroundTab</c> (&#x1000;) - IE7. Opens URL in a new tab in the background.</para>
		/// <para><c>navKeepWordWheelText</c> (&#x2000;) - IE7. Keeps the address of the current document in the Address bar for one
		/// navigation. This flag is used when the DocObject navigates to a new document due to refreshing a view as a protocol.</para>
		/// <para><c>navVersionInNewWindow</c> (&#x4000;) - IE8. Opens URL in a new window when VersionIE is set to a value other
		/// than a 0 value.</para>
		/// </param>
		/// <param name="TargetFrameName">
		/// Pointer to a VARIANT of type <c>VT_BSTR</c> or <c>VT_BYREF|VT_BSTR</c> that specifies a target frame that the URL will
		/// appear in. If not specified it makes sense to specify a null variant (the same as a variant of type <c>VT_EMPTY</c>).
		/// </param>
		/// <param name="PostData">
		/// Pointer to a VARIANT that specifies data to send to the server if the HTTP POST transaction is used. If not specified it
		/// makes sense to specify a null variant (the same as a variant of type <c>VT_EMPTY</c>).
		/// </param>
		/// <param name="Headers">
		/// Pointer to a VARIANT of type <c>VT_BSTR</c> or <c>VT_BYREF|VT_BSTR</c> that specifies additional HTTP headers to send
		/// to the server. You can use this parameter to specify the Content-Type of the POST data or to specify authentication
		/// information. Header values passed in this parameter are ignored if a protocol other than HTTP is used. If not specified
		/// it makes sense to specify a null variant (the same as a variant of type <c>VT_EMPTY</c>).
		/// </param>
		[DispId(500)]
		void Navigate2([In, MarshalAs(UnmanagedType.Struct)] ref object URL, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Flags, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object TargetFrameName, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object PostData, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Headers);

		/// <summary>Indicates whether a specified command is supported and whether it is enabled.</summary>
		/// <param name="cmdID">Type: <c>OLECMDID</c> The command to query.</param>
		/// <returns>Type: <c>OLECMDF*</c> A pointer to a variable that receives a value from the <c>OLECMDF</c> enumeration.</returns>
		[DispId(501)]
		OLECMDF QueryStatusWB([In] OLECMDID cmdID);

		/// <summary>Executes a specified command or displays help for a command.</summary>
		/// <param name="cmdID">Type: <c>OLECMDID</c> The command to be executed.</param>
		/// <param name="cmdexecopt">Arguments that describe how the object should execute the command.</param>
		/// <param name="pvaIn">Type: <c>VARIANT*</c> A pointer to a VARIANTARG structure containing input arguments.</param>
		/// <param name="pvaOut">Type: <c>VARIANT*</c> A pointer to a VARIANTARG structure to receive command output.</param>
		[DispId(502)]
		void ExecWB([In] OLECMDID cmdID, [In] OLECMDEXECOPT cmdexecopt, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object pvaIn, [In, Out, MarshalAs(UnmanagedType.Struct), Optional] ref object pvaOut);

		/// <summary>Shows or hides the browser bar.</summary>
		/// <param name="pvaClsid">Type: <c>VARIANT*</c> Pointer to a VARIANT that contains the CLSID of the browser bar.</param>
		/// <param name="pvarShow">
		/// <para>Type: <c>VARIANT*</c> Pointer to a VARIANT that contains a <c>VT_BOOL</c>. This value indicates whether to</para>
		/// <para>show or hide the browser bar.</para>
		/// </param>
		/// <param name="pvarSize">Type: <c>VARIANT*</c> Pointer to a VARIANT that indicates the desired width of the browser bar.</param>
		[DispId(503)]
		void ShowBrowserBar([In, MarshalAs(UnmanagedType.Struct)] ref object pvaClsid, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object pvarShow, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object pvarSize);

		[DispId(-525)]
		int ReadyState { [DispId(-525)] get; }

		[DispId(550)]
		bool Offline
		{
			[DispId(550)] get;
			[DispId(550)] [param: In] set;
		}

		[DispId(551)]
		bool Silent
		{
			[DispId(551)] get;
			[DispId(551)] [param: In] set;
		}

		[DispId(552)]
		bool RegisterAsBrowser
		{
			[DispId(552)] get;
			[DispId(552)] [param: In] set;
		}

		[DispId(553)]
		bool RegisterAsDropTarget
		{
			[DispId(553)] get;
			[DispId(553)] [param: In] set;
		}

		[DispId(554)]
		bool TheaterMode
		{
			[DispId(554)] get;
			[DispId(554)] [param: In] set;
		}

		[DispId(555)]
		bool AddressBar
		{
			[DispId(555)] get;
			[DispId(555)] [param: In] set;
		}

		[DispId(556)]
		bool Resizable
		{
			[DispId(556)] get;
			[DispId(556)] [param: In] set;
		}
	}
}
