/*
 * Key-down data: the key, the system key and a handled flag.
 */
using System.Windows.Input;

namespace TorneTor.Tray.Utils
{
    public interface IKeyDownEventArgs
    {
        bool Handled { get; set; }
        Key Key { get; }
        Key SystemKey { get; }
    }
}
