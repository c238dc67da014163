using System;

namespace TorneTor.Tray.Windows.Update
{
    // bitmap of possible states and bitmasks for ease of use in XAML
    [Flags]
    public enum UpdateWindowUIState
    {
        NONE = 0,
        // an update is available, but we are not yet installing or downloading content
        READY = 1,
        // content is available
        AVAILABLE = 2,
        // download is in progress
        DOWNLOADING = 4,
        // cross-checking if all content is available and/or verifying signatures
        CHECKING_BUNDLE = 8,
        // content download and bundle checks failed, cannot install
        DOWNLOAD_FAILED = 16,
        // call to update service to install is in progress
        INSTALLING = 32,
        // installation via update service failed for whatever reason
        INSTALL_FAILED = 64,
        // fault with service communication or similar
        INVALID_UPDATE_INFO = 128,

        //masks
        // UI shows any progress indicator
        PROGRESS_STATE = INSTALL_FAILED | INSTALLING | DOWNLOADING | CHECKING_BUNDLE,
        // UI shows up a indeterminate progress indicator
        PROGRESS_INDETERMINATE = INSTALLING | CHECKING_BUNDLE,
        // we ain't no installing
        NOT_INSTALLING = ~INSTALLING,
        // enabled if we are ready to download or just might be ready to do so
        DOWNLOAD_POSSIBLE = AVAILABLE | DOWNLOADING | DOWNLOAD_FAILED,
        // enabled unless a download is in progress
        DOWNLOAD_ENABLED = ~DOWNLOADING,
        // enabled if ready to install or a previous installation failed
        INSTALL_AVAILABLE = READY | INSTALL_FAILED
    }
}
