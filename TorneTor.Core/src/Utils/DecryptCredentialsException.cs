/*
 * Exception that wraps the failure to decrypt stored OAuth credentials and carries the affected
 * user's id.
 */
namespace TorneTor.Utils;

public class DecryptCredentialsException : Exception
{
    public string UserId { get; }

    public DecryptCredentialsException(string userId, Exception innerException)
        : base("Decrypting the stored OAuth credentials has failed", innerException)
    {
        UserId = userId;
    }
}
