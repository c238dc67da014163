/*
 * Reads the security identifier of the account running the process from WindowsIdentity and
 * exposes it behind an interface; any exception is logged and turned into a null result.
 */
using System.Security.Principal;
using log4net;

namespace TorneTor.Utility.Resource;
public interface IWindowsIdentityResource
{
    string? GetCurrentUserSID();
}

public class WindowsIdentityResource : IWindowsIdentityResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(WindowsIdentityResource));

    public string? GetCurrentUserSID()
    {
        try
        {
            // The null-conditional chain yields null when there is no user identifier.
            return WindowsIdentity.GetCurrent()?.User?.ToString();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to get user SID of current user", ex);
            return null;
        }
    }
}
