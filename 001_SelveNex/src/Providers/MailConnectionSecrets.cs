/*
 * Packs an incoming and an outgoing password into one read-only SecureString and splits it back
 * out. The packed layout is the incoming length as four decimal digits, then the incoming
 * characters, then the outgoing characters. Incoming and Outgoing split the secret only when the
 * connection sets SeparateSmtpPassword. Otherwise each returns a read-only copy of the whole
 * stored secret.
 */
using System.Security;
using System.Runtime.InteropServices;
namespace SelveNex.Providers;

/// <summary>Keeps independent incoming and outgoing credentials in one stored secret without a derivable mail password.</summary>
internal static class MailConnectionSecrets
{
    internal static SecureString Combine(SecureString incoming, SecureString outgoing)
    {
        // Each part must be 1 to 2000 characters long, so the length always fits in four digits.
        // For example, "abc" and "xy" pack to "0003abcxy".
        if (incoming.Length is < 1 or > 2000 || outgoing.Length is < 1 or > 2000)
            throw new ProviderMailboxException("invalid_password");
        SecureString result = new();
        // D4 zero-pads the length, and the invariant culture keeps the digits ASCII so that Part
        // can parse them.
        string length = incoming.Length.ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
        for (int i = 0; i < length.Length; i++) result.AppendChar(length[i]);
        Append(result, incoming, 0, incoming.Length);
        Append(result, outgoing, 0, outgoing.Length);
        result.MakeReadOnly();
        return result;
    }
    internal static SecureString Incoming(SecureString stored, CustomMailConnection? connection)
        => Part(stored, connection?.SeparateSmtpPassword == true, false);
    internal static SecureString Outgoing(SecureString stored, CustomMailConnection? connection)
        => Part(stored, connection?.SeparateSmtpPassword == true, true);
    private static SecureString Part(SecureString stored, bool combined, bool outgoing)
    {
        if (!combined)
        {
            SecureString copy = stored.Copy();
            copy.MakeReadOnly();
            return copy;
        }
        // The secret is copied into unmanaged UTF-16 memory. The finally block zeroes and frees
        // that memory even when validation throws.
        IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(stored);
        try
        {
            int incomingLength = 0;
            // The minimum of 6 covers four digits plus at least one character for each part.
            if (stored.Length < 6) throw new ProviderMailboxException("invalid_password");
            for (int i = 0; i < 4; i++)
            {
                // Each UTF-16 unit sits at byte offset i * 2.
                char digit = (char)Marshal.ReadInt16(pointer, i * 2);
                if (digit is < '0' or > '9') throw new ProviderMailboxException("invalid_password");
                incomingLength = incomingLength * 10 + digit - '0';
            }
            // Both parts must fall within Combine's 1 to 2000 range. For "0003abcxy", incoming is
            // 3 and outgoing is 9 - 4 - 3 = 2.
            if (incomingLength is < 1 or > 2000 || stored.Length - 4 - incomingLength is < 1 or > 2000)
                throw new ProviderMailboxException("invalid_password");
            SecureString result = new();
            // Incoming covers [4, 4+n) and outgoing covers [4+n, Length).
            int first = outgoing ? 4 + incomingLength : 4;
            int end = outgoing ? stored.Length : 4 + incomingLength;
            for (int i = first; i < end; i++) result.AppendChar((char)Marshal.ReadInt16(pointer, i * 2));
            result.MakeReadOnly();
            return result;
        }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
    }
    /// <summary>
    /// Copies characters start through start+count-1 of the source; both callers pass the full
    /// length.
    /// </summary>
    private static void Append(SecureString target, SecureString source, int start, int count)
    {
        IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(source);
        try
        {
            for (int i = start; i < start + count; i++) target.AppendChar((char)Marshal.ReadInt16(pointer, i * 2));
        }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
    }
}
