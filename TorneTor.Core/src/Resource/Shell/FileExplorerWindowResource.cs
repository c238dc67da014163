/*
 * Reads the current selection from open Windows Explorer windows through Shell COM automation.
 * Each lookup creates the ShellWindows object, walks its IWebBrowser2 windows, and uses those
 * whose Document is an IShellFolderViewDual to read the paths of selected items or the folder's
 * own path. Each COM reference is wrapped in AutoReleaseComObject with a using declaration, so
 * Marshal.ReleaseComObject runs when the scope ends. The public methods catch failures, log them
 * as warnings and return empty arrays or null.
 */
using System;
using System.Collections.Generic;
using Vanara.PInvoke;
using TorneTor.PInvoke.Shell;
using System.Runtime.InteropServices;
using static Vanara.PInvoke.Shell32;
using log4net;


namespace TorneTor.Resource.Shell
{
    public class FileExplorerWindowResource : IFileExplorerWindowResource
    {
        /// <summary>
        /// Class id passed to CoCreateInstance to obtain the IShellWindows collection.
        /// </summary>
        private const string CLSID_SHELL_WINDOWS = "9BA05972-F6A8-11CF-A442-00A0C90A8F39";

        private readonly ILog _logger = log4net.LogManager.GetLogger(typeof(FileExplorerWindowResource));

        public string[] GetSelectedPathsFromAllOpenExplorerWindows()
        {
            var fileList = new List<string>();

            try
            {
                var shellWindowsCom = GetShellWindowsCOMObject();
                using var autoReleaseShellWindows = AutoReleaseCOM(shellWindowsCom);

                foreach (IWebBrowser2 browser in shellWindowsCom)
                {
                    using var autoReleaseBrowser = AutoReleaseCOM(browser);

                    if(browser.Document is not IShellFolderViewDual folderView)
                    {
                        continue;
                    }

                    // GetPathsFromFolderView releases folderView, so it is not used after this
                    // call.
                    fileList.AddRange(GetPathsFromFolderView(folderView));
                }
            }
            catch (Exception exc)
            {
                _logger.Warn("Failed to get selected files from all explorer windows", exc);
            }

            return fileList.ToArray();
        }

        public string[] GetSelectedPathsFromActiveExplorerWindow()
        {
            try
            {
                var folderView = GetActiveFileExplorerWindow();

                // A null view means no Explorer window is in the foreground or the lookup failed;
                // both give an empty array.
                if (folderView == null) { return Array.Empty<string>(); }

                return GetPathsFromFolderView(folderView);
            }
            catch(Exception exc)
            {
                _logger.Warn("Failed to get selected files from active explorer window", exc);
                return Array.Empty<string>();
            }
        }

        public string GetFolderPathFromActiveExplorerWindow()
        {
            try
            {
                var folderView = GetActiveFileExplorerWindow();

                if (folderView == null) { return null; }

                return GetFirstSelectedFolderOrSelfPathFromView(folderView);
            }
            catch(Exception exc)
            {
                _logger.Warn("Failed to get selected folder from active explorer window", exc);
                return null;
            }
        }

        public void PrintPathsFromActiveWindow()
        {
            var paths = GetSelectedPathsFromActiveExplorerWindow();

            _logger.Debug("Paths selected in current window");
            foreach (var p in paths)
            {
                _logger.Debug(p);
            }

        }

        public void PrintPathsFromAllWindow()
        {
            var paths = GetSelectedPathsFromAllOpenExplorerWindows();

            _logger.Debug("Paths selected in all windows");
            foreach (var p in paths)
            {
                _logger.Debug(p);
            }
        }

        private Vanara.PInvoke.Shell32.IShellWindows GetShellWindowsCOMObject()
        {
            Guid CLSID_ShellWindows = new Guid(CLSID_SHELL_WINDOWS);
            // A failing HRESULT throws through ThrowIfFailed, and the public callers catch it.
            var hRes = Vanara.PInvoke.Ole32.CoCreateInstance(CLSID_ShellWindows, null, Vanara.PInvoke.Ole32.CLSCTX.CLSCTX_ALL, out Vanara.PInvoke.Shell32.IShellWindows pShellWindows);

            hRes.ThrowIfFailed();

            return pShellWindows;
        }

        /// <summary>
        /// Takes ownership of folderView and releases it, along with the items collection and each
        /// item. Null items are skipped, so the result can hold fewer paths than items.Count.
        /// </summary>
        private string[] GetPathsFromFolderView(IShellFolderViewDual folderView)
        {
            using var autoReleaseFolderView = AutoReleaseCOM(folderView);

            var items = folderView.SelectedItems();
            if(items == null) { return Array.Empty<string>(); }

            using var autoReleaseItems = AutoReleaseCOM(items);

            var paths = new List<string>(items.Count);

            for (var i = 0; i < items.Count; i++)
            {
                var item = items.Item(i);
                if (item == null) { continue; }
                using var autoReleaseItem = AutoReleaseCOM(item);

                paths.Add(item.Path);
            }

            return paths.ToArray();
        }

        /// <summary>
        /// Takes ownership of folderView. For a selection of a.txt and folder B it returns B's
        /// path; for a selection of only files, or none, it returns the shown folder's own path.
        /// </summary>
        private string GetFirstSelectedFolderOrSelfPathFromView(IShellFolderViewDual folderView)
        {
            using var autoReleaseFolderView = AutoReleaseCOM(folderView);

            var items = folderView.SelectedItems();

            if (items == null) { return GetPathForFolder(folderView.Folder); }

            using var autoReleaseItems = AutoReleaseCOM(items);

            for (var i = 0; i < items.Count; i++)
            {
                var item = items.Item(i);
                if (item == null) { continue; }
                using var autoReleaseItem = AutoReleaseCOM(item);

                if(!item.IsFolder) { continue; }

                return item.Path;
            }

            return GetPathForFolder(folderView.Folder);
        }

        /// <summary>
        /// Takes ownership of folder and releases it. It returns null when the folder is not a
        /// Folder2, which is the interface used here for Self, or when Self is null.
        /// </summary>
        private string GetPathForFolder(Folder folder)
        {
            using var autoReleaseFolder = AutoReleaseCOM(folder);

            if (folder is not Folder2 folder2) { return null; }

            var folderItem = folder2.Self;

            if (folderItem == null) { return null; }

            using var autoReleaseFolderItem = AutoReleaseCOM(folderItem);

            return folderItem.Path;
        }

        /// <summary>
        /// Returns the view of the Explorer window whose HWND matches the foreground window, or
        /// null. The view is not released here; the caller hands it to a method that releases it.
        /// </summary>
        private IShellFolderViewDual GetActiveFileExplorerWindow()
        {
            try
            {
                var shellWindowsCom = GetShellWindowsCOMObject();
                using var autoReleaseShellWindows = AutoReleaseCOM(shellWindowsCom);

                var activeWindow = User32.GetForegroundWindow();

                if (activeWindow == HWND.NULL) { return null; }

                foreach (IWebBrowser2 browser in shellWindowsCom)
                {
                    using var autoReleaseBrowser = AutoReleaseCOM(browser);

                    var wnd = new HWND((IntPtr)browser.HWND);
                    if (wnd != activeWindow) { continue; }

                    if (browser.Document is not IShellFolderViewDual folderView)
                    {
                        continue;
                    }

                    // The browser is released by its using declaration on return, but the folder
                    // view stays alive for the caller.
                    return folderView;
                }

                return null;
            }
            catch (Exception exc)
            {
                _logger.Warn("Failed to get selected files from active explorer window", exc);
                return null;
            }
        }

        /// <summary>
        /// Calls Marshal.ReleaseComObject on dispose and ignores a null reference, so a result that
        /// may be null can be wrapped directly.
        /// </summary>
        private sealed class AutoReleaseComObject<T> : IDisposable where T : class
        {
            private readonly T _reference;

            public AutoReleaseComObject(T objectReference)
            {
                _reference = objectReference;
            }

            public void Dispose()
            {
                if (_reference != null)
                {
                    Marshal.ReleaseComObject(_reference);
                }
            }
        }

        private AutoReleaseComObject<T> AutoReleaseCOM<T>(T comObject) where T : class
        {
            return new AutoReleaseComObject<T>(comObject);
        }
    }
}
