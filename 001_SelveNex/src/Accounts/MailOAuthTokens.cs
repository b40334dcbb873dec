namespace SelveNex.Accounts;

/// <summary>
/// One token reply of the IxberexAI sign-in service. ExpiresIn is the access token's lifetime in
/// seconds; every reply carries a new refresh token.
/// </summary>
internal sealed class MailOAuthTokens(string accessToken, string refreshToken, int expiresIn, string scope)
{
    public string AccessToken { get; } = accessToken;
    public string RefreshToken { get; } = refreshToken;
    public int ExpiresIn { get; } = expiresIn;
    public string Scope { get; } = scope;

    public override string ToString() => "IxberexAI tokens (redacted)";
}

/// <summary>Verified, short-lived read access of the signed-in account. The bearer stays in trusted code.</summary>
internal sealed class MailReadAccess(
    string subject, string token, DateTimeOffset expiresAt,
    Guid sessionId, CancellationToken revoked, string scope)
{
    public string Subject { get; } = subject;
    public string Token { get; } = token;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public Guid SessionId { get; } = sessionId;
    public CancellationToken Revoked { get; } = revoked;
    public string Scope { get; } = scope;

    public override string ToString() => "Verified Mail read access (redacted)";
}
