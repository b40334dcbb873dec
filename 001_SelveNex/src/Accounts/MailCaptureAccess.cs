/*
 * Bundles one subject's capture bearer, expiry, session id and revocation token under a fixed
 * ingest scope; all values are set once at construction, and string conversion never shows them.
 */
namespace SelveNex.Accounts;

// Verified, ephemeral Mail capture access. The bearer remains in trusted code.
internal sealed class MailCaptureAccess
{
    public string Scope => "mail/archive.ingest";

    public MailCaptureAccess(
        string subject, string token, DateTimeOffset expiresAt,
        Guid sessionId, CancellationToken revoked)
    {
        Subject = subject; Token = token; ExpiresAt = expiresAt;
        SessionId = sessionId; Revoked = revoked;
    }

    public string Subject { get; }
    public string Token { get; }
    public DateTimeOffset ExpiresAt { get; }
    public Guid SessionId { get; }
    /// <summary>
    /// Supplied by the creator of this object, so whoever cancels that source can signal
    /// revocation.
    /// </summary>
    public CancellationToken Revoked { get; }

    public override string ToString() =>
        "Verified Mail capture access (redacted)";
}
