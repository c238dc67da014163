namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Sent by the tenant selection form of the login window when the user cancels the selection.
    /// </summary>
    public class TenantSelectionFormCanceled
    {
    }
}
