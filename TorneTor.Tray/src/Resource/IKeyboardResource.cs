/*
 * Reports which WPF modifier keys are currently active.
 */
using TorneTor.Service;
using System.Windows.Input;

namespace TorneTor.Tray.Resource
{
    public interface IKeyboardResource
    {
        ModifierKeys ActiveModifiers { get; }
    }
}
