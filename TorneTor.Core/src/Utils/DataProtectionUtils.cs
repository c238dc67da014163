/*
 * Encrypts strings with the Windows Data Protection API. Protect turns the text into ASCII bytes,
 * encrypts them with ProtectedData under the given scope and returns base64; Unprotect undoes
 * these steps in reverse order. Failures in either direction are logged and rethrown unchanged.
 */
using System.Security.Cryptography;
using log4net;

namespace TorneTor.Utils
{
    public class DataProtectionUtils : IDataProtectionUtils
    {
        public string Protect(string data, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            return Convert.ToBase64String(Protect(System.Text.Encoding.ASCII.GetBytes(data), scope));
        }

        /// <summary>
        /// Input must be base64 from Protect with the same scope; invalid base64 throws
        /// FormatException before decryption and is not logged here.
        /// </summary>
        public string Unprotect(string data, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            return System.Text.Encoding.ASCII.GetString(Unprotect(Convert.FromBase64String(data), scope));
        }

        private byte[] Protect(byte[] data, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            try
            {
                return ProtectedData.Protect(data, _additionalEntropy, scope);
            }
            catch (CryptographicException cryptographicException)
            {
                _logger.Error("Data was not encrypted. An error occurred.", cryptographicException);
                throw;
            }
        }

        private byte[] Unprotect(byte[] data, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            try
            {
                return ProtectedData.Unprotect(data, _additionalEntropy, scope);
            }
            catch (CryptographicException cryptographicException)
            {
                _logger.Error("Data was not decrypted. An error occurred.", cryptographicException);
                throw;
            }
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(DataProtectionUtils));
        /// <summary>
        /// Passed to both Protect and Unprotect; decryption needs the same value that encryption
        /// used.
        /// </summary>
        private static readonly byte[] _additionalEntropy = { 0, 0, 0, 0, 0 };
    }
}
