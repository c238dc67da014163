/*
 * Event a view model raises to ask for its view to close.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    public interface ICloseableViewBehavior
    {
        event Action RequestClose;
    }
}
