/*
 * Protects and unprotects strings, scoped to the current Windows user unless another
 * DataProtectionScope is given.
 */
using System.Security.Cryptography;

namespace TorneTor.Utils;

public interface IDataProtectionUtils
{
    string Protect(string data, DataProtectionScope scope = DataProtectionScope.CurrentUser);

    string Unprotect(string data, DataProtectionScope scope = DataProtectionScope.CurrentUser);
}
