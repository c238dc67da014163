using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using TorneTor.Config;

namespace TorneTor.Utils.SSL;

/// <summary>
/// Provides a certificate validation callback that rejects missing certificates and any SSL policy errors.
/// </summary>
public static class SSLUtil
{
    /// <summary>
    /// The signature matches RemoteCertificateValidationCallback. The chain is ignored; only the
    /// policy errors decide the result.
    /// </summary>
    public static bool PinPublicKey(object sender, X509Certificate? certificate, X509Chain? chain,
                                    SslPolicyErrors sslPolicyErrors)
    {
        return PinPublicKey(certificate, sslPolicyErrors);
    }

    private static bool PinPublicKey(X509Certificate? certificate, SslPolicyErrors sslPolicyErrors)
    {
        // While this returns true, every certificate is accepted.
        if (DisableCertificateValidation())
        {
            return true;
        }

        // If the ssl certificate can't be obtained, computed or is null, then assuming this is a
        // man in the middle attack and abort.
        if (certificate == null)
        {
            return false;
        }

        // A name mismatch on its own is already rejected by the general check below; this check
        // only makes that case separate.
        if (IsCertificateNameMismatch(sslPolicyErrors))
        {
            return false;
        }

        // Any flag, including chain errors or a missing certificate, causes rejection.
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
        return sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch;
    }

    private static bool DisableCertificateValidation()
    {
        return false;
    }
}
