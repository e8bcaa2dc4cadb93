// Stands in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which is missing off
// Windows; compiled only into the tests. It does not encrypt: Protect puts the entropy before the
// bytes and Unprotect gives them back only when the same entropy is passed.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        [.. optionalEntropy ?? [], .. userData];

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var entropy = optionalEntropy ?? [];
        if (!encryptedData.AsSpan().StartsWith(entropy)) throw new CryptographicException("The data was protected with other entropy.");
        return encryptedData[entropy.Length..];
    }
}
