/*
 * Event carrying a password string to load into a password box.
 */
using System;

namespace TorneTor.Tray.ViewBehaviors.PasswordBox
{
    public interface IPasswordBoxLoadBehavior
    {
        event Action<string> LoadPassword;
    }
}
