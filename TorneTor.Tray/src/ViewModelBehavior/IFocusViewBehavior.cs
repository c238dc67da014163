/*
 * Event a view model raises to request focus for its view.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    public interface IFocusViewBehavior
    {
        event Action RequestFocus;
    }
}
