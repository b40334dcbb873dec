/*
 * Models local mail-search index status as a phase plus user-facing text with optional item
 * counts, from which the remaining count and a percentage are derived; a second record holds one
 * retention run's counters and stop state.
 */
namespace SelveNex.Providers;

internal sealed record MailboxIndexProgress(
    MailboxIndexPhase Phase, string Status,
    long? Completed = null, long? Total = null)
{
    /// <summary>
    /// These shared instances carry no counts, so Remaining and Percent are null for them except
    /// UpToDate.
    /// </summary>
    internal static readonly MailboxIndexProgress Preparing =
        new(MailboxIndexPhase.Preparing, "Preparing local search…");
    internal static readonly MailboxIndexProgress Indexing =
        new(MailboxIndexPhase.Backfill, "Indexing saved mail · Search is available.");
    internal static readonly MailboxIndexProgress CatchingUp =
        new(MailboxIndexPhase.CatchingUp, "Indexing new changes · Search is available.");
    internal static readonly MailboxIndexProgress UpToDate =
        new(MailboxIndexPhase.UpToDate, "Up to date · Saved mail is indexed.");
    internal static readonly MailboxIndexProgress Off =
        new(MailboxIndexPhase.Off, "Off · Searching the local cache.");
    internal static readonly MailboxIndexProgress Changing =
        new(MailboxIndexPhase.Changing, "Changing search index…");
    internal static readonly MailboxIndexProgress Unavailable =
        new(MailboxIndexPhase.Unavailable, "Index unavailable · Searching the local cache.");

    /// <summary>
    /// UpToDate forces 0; otherwise both counts are needed and the result is floored at zero, so
    /// Total 10 with Completed 12 gives 0.
    /// </summary>
    internal long? Remaining => Phase is MailboxIndexPhase.UpToDate
        ? 0L
        : Total is { } t && Completed is { } c ? Math.Max(0L, t - c) : null;

    /// <summary>
    /// Caps at 99 so only UpToDate shows 100; 999 of 1000 gives 99.9, cast to 99, and a zero Total
    /// yields null instead of dividing.
    /// </summary>
    internal int? Percent => Phase is MailboxIndexPhase.UpToDate
        ? 100
        : Total is > 0 && Completed is { } c
            ? (int)Math.Min(99, 100m * Math.Clamp(c, 0, Total.Value) / Total.Value)
            : null;
}

internal sealed record MailboxRetention(
    Guid Id, long Revision, Guid MailboxId, Guid ConnectionId,
    int FolderCount, int NextIndex,
    int Excluded, int Unavailable, int Changed, int Adopted,
    long Discovered, long Retained, long Failed,
    bool Ended, bool Cancelled, string StopCode,
    DateTimeOffset StartedAt, DateTimeOffset UpdatedAt);
