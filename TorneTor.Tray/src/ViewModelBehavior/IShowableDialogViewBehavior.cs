/*
 * Event asking to show a dialog; its handler returns the nullable dialog result.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    public interface IShowableDialogViewBehavior
    {
        event Func<bool?> RequestShowDialog;
    }
}
