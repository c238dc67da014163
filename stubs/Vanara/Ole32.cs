// Stand-in for Vanara.PInvoke.Ole32, which is not served: the members the project calls, with the
// Win32 values of wtypesbase.h. It answers as a desktop with nothing to report: no COM class is
// registered here, so CoCreateInstance fails with REGDB_E_CLASSNOTREG and hands out nothing.

namespace Vanara.PInvoke;

public static partial class Ole32
{
    /// <summary>Execution contexts of a COM class (CLSCTX_*).</summary>
    [Flags]
    public enum CLSCTX : uint
    {
        /// <summary>INPROC_SERVER | INPROC_HANDLER | LOCAL_SERVER | REMOTE_SERVER.</summary>
        CLSCTX_ALL = 0x17,
    }

    /// <summary>OLE command ids; the project uses the type only (IWebBrowser2).</summary>
    public enum OLECMDID
    {
    }

    /// <summary>OLE command status flags; the project uses the type only (IWebBrowser2).</summary>
    [Flags]
    public enum OLECMDF
    {
    }

    /// <summary>OLE command execution options; the project uses the type only (IWebBrowser2).</summary>
    public enum OLECMDEXECOPT
    {
    }

    /// <summary>No COM class is registered: REGDB_E_CLASSNOTREG, and <paramref name="ppv"/> is null.</summary>
    public static HRESULT CoCreateInstance<T>(Guid rclsid, object pUnkOuter, CLSCTX dwClsContext, out T ppv) where T : class
    {
        ppv = null;
        return HRESULT.REGDB_E_CLASSNOTREG;
    }
}
