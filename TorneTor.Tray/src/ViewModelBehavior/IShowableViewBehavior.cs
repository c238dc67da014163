/*
 * Event a view model raises to ask for its view to be shown.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    public interface IShowableViewBehavior
    {
        event Action RequestShow;
    }
}
