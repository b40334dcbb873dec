namespace SelveNex.Providers;

// Internal retention contract. The public IMailProvider.FetchHeadersAsync remains
// header-only; the local service uses this provider-internal contract.
internal sealed record RetentionPage(
    IReadOnlyList<ProviderHeader> Items,
    RetentionCursor Cursor,
    bool Finished)
{
    // The server clock read at the Finished page; null on every other page.
    internal DateTimeOffset? SnapshotCapturedAt { get; init; }
}
