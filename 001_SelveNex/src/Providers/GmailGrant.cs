#nullable enable
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;

namespace SelveNex.Providers
{
    internal sealed record GmailGrant(
        int Version,
        string ClientId,
        string Address,
        string Subject,
        string RefreshToken)
    {
        internal SecureString ProtectForDevice()
        {
            var json = JsonSerializer.Serialize(this);
            // Keeps to the same 4096-character ceiling that Read enforces, so a grant that is
            // accepted here always passes Read's length check.
            if (json.Length > 4096) throw new ProviderMailboxException("gmail_invalid_response");
            var secure = new SecureString();
            foreach (var c in json) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
        internal static GmailGrant Read(SecureString secure, GmailClientConfiguration client, string address)
        {
            if (secure.Length is < 1 or > 4096) throw new ProviderMailboxException("gmail_authorization_required");
            // Copies the secret into unmanaged memory, which the finally block zeroes and frees on
            // every path.
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                var value = JsonSerializer.Deserialize<GmailGrant>(Marshal.PtrToStringUni(pointer)!) ?? throw new JsonException();
                // The grant must be version 1, belong to this client ID and the requested address
                // (ignoring case), hold a token that SafeToken accepts and have a subject of 1 to
                // 255 non-control characters.
                if (value.Version != 1 || value.ClientId != client.ClientId ||
                    !string.Equals(value.Address, address, StringComparison.OrdinalIgnoreCase) ||
                    !GmailOAuthClient.SafeToken(value.RefreshToken) ||
                    value.Subject is not { Length: >= 1 and <= 255 } || value.Subject.Any(char.IsControl))
                    throw new JsonException();
                return value;
            }
            catch { throw new ProviderMailboxException("gmail_authorization_required"); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
        }
    }
}
