/*
 * Event a view model raises to ask for something to be brought into view.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    public interface IBringIntoViewBehavior
    {
        event Action RequestBringIntoView;
    }
}
