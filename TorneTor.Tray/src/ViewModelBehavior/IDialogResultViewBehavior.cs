/*
 * Event carrying a boolean to set as the view's dialog result.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    public interface IDialogResultViewBehavior
    {
        event Action<bool> SetDialogResult;
    }
}
