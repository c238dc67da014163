/*
 * Event a view model raises to ask for its view to be hidden.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    public interface IHideableViewBehavior
    {
        event Action RequestHide;
    }
}
