/*
 * Holds an optional destination folder, UID and validity value for a provider action, plus an
 * exception carrying a code and an Uncertain flag.
 */
#nullable enable

namespace SelveNex.Providers
{
    internal sealed record ProviderActionResult(
        string? Destination = null,
        uint? DestinationUid = null,
        uint? DestinationValidity = null);

    internal sealed class MailSubmissionException(bool uncertain, string code) : Exception("Mail submission did not complete.")
    {
        internal bool Uncertain { get; } = uncertain;
        internal string Code { get; } = code;
    }
}
