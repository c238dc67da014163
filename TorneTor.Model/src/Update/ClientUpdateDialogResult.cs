namespace TorneTor.Model.Update;

/// <summary>
/// The user's answer to an offered update. Any answer but true (declined or dismissed) declines it.
/// </summary>
public class ClientUpdateDialogResult
{
    public static readonly ClientUpdateDialogResult NoUpdate = new(null, null);

    private readonly bool? _dialogResult;

    private readonly ClientUpdate _update;

    public ClientUpdateDialogResult(bool? dialogResult, ClientUpdate update)
    {
        _dialogResult = dialogResult;
        _update = update;
    }

    public bool UpdateDeclined => _update != null && _dialogResult != true;

    /// <summary>
    /// A forced update was declined: the client must not keep running.
    /// </summary>
    public bool ForcedUpdateDeclined => UpdateDeclined && _update.ForceUpdate;
}
