/*
 * Encrypts strings with Windows DPAPI at machine scope and returns Base64. Any account on the same
 * machine can decrypt the result, but another machine cannot. Empty input stays empty both ways.
 */
using System.Security.Cryptography;
using System.Text;

namespace IisCertManager.Core.Services;

public sealed class SecretProtector
{
    public string Protect(string value)
    {
        return string.IsNullOrEmpty(value)
            ? string.Empty
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine));
    }

    public string Unprotect(string value)
    {
        return string.IsNullOrEmpty(value)
            ? string.Empty
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.LocalMachine));
    }
}
