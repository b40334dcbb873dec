/*
 * Immutable records that carry provider data: rule-flag outcomes, search freshness, local search
 * header deltas, remote folders, remote mail items and item previews.
 */
using SelveNex.Intelligence;

namespace SelveNex.Providers;

internal sealed record RuleFlagResult(
    int Completed,
    int Skipped,
    int Total,
    string? StopCode = null,
    bool Retryable = false)
{
    /// <summary>
    /// Success needs no StopCode and Completed plus Skipped equal to Total, so 3 completed and 1
    /// skipped of 4 succeeds, but 3 completed of 4 does not.
    /// </summary>
    internal bool Succeeded => StopCode is null && Completed + Skipped == Total;
}
internal sealed record MailboxSearchFreshness(
    bool IsCurrent,
    DateTimeOffset? LastCheckedAt,
    string? UnavailableReason = null);
internal sealed record LocalSearchHeaderDelta(
    IReadOnlyList<RetainedSearchHit> Hits,
    long Through,
    bool More,
    bool NeedsRefresh);
internal sealed record RemoteMailFolder(
    string Id,
    string Path,
    string Parent,
    bool CanOpen,
    int? Unread = null,
    string? Role = null)
{
    internal string? ChangeKey { get; init; }
    internal int? ChildFolderCount { get; init; }
}

internal sealed record RemoteMailItem(
    string Id,
    string ChangeKey,
    ProviderHeader Header,
    uint? InitialUid = null);

internal sealed record RemoteMailPreview(
    IReadOnlyList<RemoteMailItem> Items,
    int ObservedCount);
