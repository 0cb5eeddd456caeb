// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), which does not exist off Windows.
// Compiled into IisCertManager.Core only when not building on Windows. It protects nothing: the bytes pass unchanged.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => userData;

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => encryptedData;
}
