/*
 * Event whose handler returns the password box content as a SecureString.
 */
using System;
using System.Security;

namespace TorneTor.Tray.ViewBehaviors.PasswordBox
{
    public interface IPasswordBoxHarvestBehavior
    {
        event Func<SecureString> HarvestPassword;
    }
}
