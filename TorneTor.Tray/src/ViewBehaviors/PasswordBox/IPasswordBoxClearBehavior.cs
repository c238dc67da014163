/*
 * Exposes an event for clearing a password box.
 */
using System;

namespace TorneTor.Tray.ViewBehaviors.PasswordBox
{
    public interface IPasswordBoxClearBehavior
    {
        event Action ClearPasswordBox;
    }
}
