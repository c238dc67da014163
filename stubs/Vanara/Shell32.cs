// Stand-in for Vanara.PInvoke.Shell32, which is not served: the members the project calls, with the
// Win32 values of shellapi.h/shlobj_core.h. It answers as a desktop with nothing to report:
// SHGetFileInfo finds no icon (0), SHGetSetFolderCustomSettings accepts the settings without
// writing a desktop.ini, and no shell window is ever open (Ole32.CoCreateInstance does not create
// ShellWindows), so the shell automation interfaces below are declared for the callers' types only.

using System.Collections;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class Shell32
{
    /// <summary>SHGetFileInfo flags (SHGFI_*).</summary>
    [Flags]
    public enum SHGFI : uint
    {
        SHGFI_LARGEICON = 0x000000000,
        SHGFI_USEFILEATTRIBUTES = 0x000000010,
        SHGFI_ICON = 0x000000100,
    }

    /// <summary>SHGetSetFolderCustomSettings flags (FCS_*).</summary>
    [Flags]
    public enum FCS : uint
    {
        FCS_READ = 0x00000001,
        FCS_FORCEWRITE = 0x00000002,
    }

    /// <summary>Which members of SHFOLDERCUSTOMSETTINGS are used (FCSM_*).</summary>
    [Flags]
    public enum FOLDERCUSTOMSETTINGSMASK : uint
    {
        FCSM_ICONFILE = 0x00000010,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SHFILEINFO
    {
        public HICON hIcon;

        public SHFILEINFO()
        {
            hIcon = HICON.NULL;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SHFOLDERCUSTOMSETTINGS
    {
        public uint dwSize;
        public FOLDERCUSTOMSETTINGSMASK dwMask;
        public Vanara.InteropServices.StrPtrAuto pszIconFile;
        public int iIconIndex;
    }

    /// <summary>No icon is found: 0, and <paramref name="psfi"/> keeps a null icon.</summary>
    public static IntPtr SHGetFileInfo(string pszPath, FileAttributes dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, SHGFI uFlags)
    {
        psfi.hIcon = HICON.NULL;
        return IntPtr.Zero;
    }

    /// <summary>Accepts the folder settings; no desktop.ini is written.</summary>
    public static HRESULT SHGetSetFolderCustomSettings(ref SHFOLDERCUSTOMSETTINGS pfcs, string pszPath, FCS dwReadWrite)
    {
        return HRESULT.S_OK;
    }

    /// <summary>The collection of open shell windows; each item is a web browser object.</summary>
    public interface IShellWindows : IEnumerable
    {
    }

    /// <summary>The automation view of a shell folder window.</summary>
    public interface IShellFolderViewDual
    {
        Folder Folder { get; }

        FolderItems SelectedItems();
    }

    public interface Folder
    {
    }

    public interface Folder2 : Folder
    {
        FolderItem Self { get; }
    }

    public interface FolderItems
    {
        int Count { get; }

        FolderItem Item(int index);
    }

    public interface FolderItem
    {
        string Path { get; }

        bool IsFolder { get; }
    }
}
