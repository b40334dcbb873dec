/*
 * Pairs an account subject with the refresh token saved for it.
 */
namespace SelveNex.Accounts;

internal sealed record SavedMailCredential(string Subject, string RefreshToken);
