/*
 * Session-ending data: the reason, plus a settable Cancel flag.
 */
using System.Windows;

namespace TorneTor.Tray.Utils
{
    public interface ISessionEndingEventArgs
    {
        bool Cancel { get; set; }
        ReasonSessionEnding ReasonSessionEnding { get; }
    }
}
