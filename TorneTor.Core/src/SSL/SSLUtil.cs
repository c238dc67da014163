/*
 * Decides whether a TLS certificate is accepted, using only the reported SslPolicyErrors flags.
 * The disable switch is checked first and always returns false. A certificate is accepted only
 * when it is non-null and the flags equal None; a name mismatch alone and any other combination of
 * flags are both rejected.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace TorneTor.SSL;

public class SSLUtil
{
    /// <summary>
    /// Checks policy errors only and does no key comparison; a null
    /// certificate is rejected.
    /// </summary>
    public static bool IsCertificateAcceptable(X509Certificate certificate, SslPolicyErrors sslPolicyErrors)
    {
        if (DisableCertificateValidation())
        {
            return true;
        }

        if (certificate == null)
        {
            return false;
        }

        if (IsCertificateNameMismatch(sslPolicyErrors))
        {
            return false;
        }

        if (SslPolicyErrorsExists(sslPolicyErrors))
        {
            return false;
        }

        return true;
    }

    private static bool SslPolicyErrorsExists(SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors != SslPolicyErrors.None;
    }

    private static bool IsCertificateNameMismatch(SslPolicyErrors sslPolicyErrors)
    {
        // This is an exact equality test, so a value that combines the name mismatch with other
        // flags is not caught here; the next check in the caller rejects it.
        return sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch;
    }

    private static bool DisableCertificateValidation()
    {
        return false;
    }
}
