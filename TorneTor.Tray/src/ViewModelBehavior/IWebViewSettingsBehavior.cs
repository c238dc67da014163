/*
 * Event carrying WebView settings to apply to the view.
 */
using TorneTor.Tray.ViewBehaviors;
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    internal interface IWebViewSettingsBehavior
    {
        event Action<WebViewSettings> ApplyWebViewSettings;
    }
}
