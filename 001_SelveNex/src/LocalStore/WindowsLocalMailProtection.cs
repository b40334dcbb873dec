/*
 * Encrypts and decrypts local store data with Windows DPAPI under the current user. Each blob is
 * bound to a context string through SHA-256-derived entropy, so Unprotect succeeds only with the
 * context that Protect used.
 */
using System.Security.Cryptography;
using System.Text;

namespace SelveNex.LocalStore;

internal sealed class WindowsLocalMailProtection : ILocalMailProtection
{
    public byte[] Protect(byte[] plaintext, string context)
    {
        return ProtectedData.Protect(plaintext, Entropy(context), DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] ciphertext, string context)
    {
        return ProtectedData.Unprotect(ciphertext, Entropy(context), DataProtectionScope.CurrentUser);
    }

    private static byte[] Entropy(string context)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes("SelveNex.LocalStore.v1/" + context));
    }
}
