using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace SelveNex.Intelligence;

/// <summary>Classifies local-search display results without SQLite, MailKit, or WPF details.</summary>
internal sealed record RetainedSearchHit(
    Guid Id, long Sequence, string Sender, string Subject, string Received, int Attachments, string Evidence,
    RetainedSearchSource? Source = null, string? RetainedFolder = null, DateTimeOffset? ReceivedAt = null,
    RetainedSearchOriginalSource? OriginalSource = null)
{
    /// <summary>
    /// Redeclaring the positional parameter lets JsonIgnore keep the original source out of
    /// serialized hits, while the constructor still sets it.
    /// </summary>
    [JsonIgnore]
    public RetainedSearchOriginalSource? OriginalSource { get; init; } = OriginalSource;
    /// <summary>
    /// Only hits without a source show their attachment count; sourced hits show a dash.
    /// </summary>
    public string AttachmentDisplay => Source is null ? Attachments.ToString(CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// These flags are internal and outside the positional list, so default System.Text.Json
    /// serialization skips them.
    /// </summary>
    internal bool IncludeDeletedOnOpen { get; init; }
    internal bool TrashOnlyOnOpen { get; init; }
    internal bool FolderScopedOnOpen { get; init; }
    /// <summary>The saved original this hit stands for, when one is known.</summary>
    internal Guid? OriginalId { get; init; }
    internal bool PendingDelete { get; init; }

    /// <summary>
    /// Falls back from the source folder to the retained folder, then to "Local archive".
    /// </summary>
    public string FolderDisplay => Source?.Folder ?? RetainedFolder ?? "Local archive";
}

/// <summary>One page of local-only results.</summary>
internal sealed record RetainedSearchPage(
    IReadOnlyList<RetainedSearchHit> Hits, RetainedSearchCursor? Next, int Examined,
    int UnavailableBodies = 0, int UnavailableAttachments = 0)
{
    /// <summary>The exact local revision represented by a non-durable cursor, when ownership changes can occur.</summary>
    internal (long RetainedRevision, long AccountRevision)? StartingRevision { get; init; }
}

/// <summary>Raised when unscoped local ownership changes between search pages.</summary>
internal sealed class SearchChangedException : InvalidOperationException
{
    public SearchChangedException() : base("Local mail changed during this search. Search again for a consistent result set.") { }
}
