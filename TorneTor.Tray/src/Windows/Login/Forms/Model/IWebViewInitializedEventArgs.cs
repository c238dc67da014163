/*
 * Reports WebView initialization as a success flag plus an initialization exception.
 */
using System;

namespace TorneTor.Tray.Windows.Login.Forms.Model
{
    public interface IWebViewInitializedEventArgs
    {
        bool IsSuccess { get; }

        Exception InitializationException { get; }
    }
}
