/*
 * Validates and canonicalizes a mail search request, and defines records for a paging cursor and
 * for a hit's source. Snapshot trims text, dedupes and ordinally sorts folder paths, and turns on
 * deleted mail when the query or a folder targets trash. Fingerprint hashes the request's JSON, so
 * snapshotted requests that differ only in folder order or surrounding whitespace hash alike.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelveNex.LocalStore;
namespace SelveNex.Intelligence;

internal sealed record RetainedSearchRequest(
    string Phrase, MailSearchFilter[] Filters, bool IncludeDeleted = false,
    string[]? FolderPaths = null)
{
    internal RetainedSearchRequest Snapshot()
    {
        if (Phrase is null || Phrase.Length > 512 || Filters is null || Filters.Length > 12)
            throw new ArgumentException("Use up to 12 fields and a phrase of at most 512 characters.");
        // Each filter keeps its field with a trimmed value. A null filter, an undefined field, or
        // a blank or over-long value rejects the whole request.
        var filters = Filters.Select(f => f is not null &&
            Enum.IsDefined(f.Field) && !string.IsNullOrWhiteSpace(f.Value) && f.Value.Length <= 512
            ? f with { Value = f.Value.Trim() }
            : throw new ArgumentException("Each field needs a value of at most 512 characters.")).ToArray();
        if (FolderPaths?.Any(string.IsNullOrEmpty) == true)
            throw new ArgumentException("Choose a named folder from this mailbox.");
        // An empty folder list becomes null, so "no folder scope" has a single form in the
        // fingerprint.
        string[]? folders = FolderPaths is { Length: > 0 }
            ? [.. FolderPaths.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)] : null;
        var request = this with { Phrase = Phrase.Trim(), Filters = filters, FolderPaths = folders };
        // A trash target, whether from the parsed query or from any folder path, forces
        // IncludeDeleted to true.
        return !LocalSearchQuery.Parse(request).TargetsTrash &&
            folders?.Any(LocalSearchQuery.IsTrash) != true ? request : request with { IncludeDeleted = true };
    }
    /// <summary>
    /// Inbox and Archive hits need a matching folder name only when folders are scoped. Other
    /// non-deleted folders always show. Deleted hits need IncludeDeleted and, when scoped, a trash
    /// display folder.
    /// </summary>
    internal bool ShowsStoredOccurrence(LocalMailFolder storedFolder, string displayedFolder) =>
        storedFolder is LocalMailFolder.Inbox or LocalMailFolder.Archive
            ? FolderPaths is not { Length: > 0 } || string.Equals(storedFolder.ToString(), displayedFolder, StringComparison.Ordinal)
            : storedFolder != LocalMailFolder.Deleted || IncludeDeleted &&
              (FolderPaths is not { Length: > 0 } || LocalSearchQuery.IsTrash(displayedFolder));

    /// <summary>
    /// Parses the date as UTC midnight, so "1970-01-02" yields 86400000.
    /// </summary>
    internal static long Date(string value) =>
        DateTimeOffset.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var date)
        ? date.ToUnixTimeMilliseconds() : throw new ArgumentException("Dates must use YYYY-MM-DD (UTC). Before is exclusive.");

    internal string Fingerprint => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this))));
}

internal sealed record RetainedSearchCursor(
    Guid AccountId, string Fingerprint, long Watermark, long BeforeSequence,
    long? OriginalCeiling = null, int? HeaderFolder = null, string? HeaderBeforeKey = null, Guid? ConnectionId = null,
    string? FolderScope = null, string? HeaderMembership = null, ImmutableHashSet<Guid>? ReturnedOriginalIds = null)
{
    internal string? SearchIndexIdentity { get; init; }
    internal bool TracksReadOrFlag { get; init; }
    /// <summary>
    /// Defaults to 50 unless an init sets it.
    /// </summary>
    internal int HeaderReadWindow { get; init; } = 50;
}
internal sealed record RetainedSearchSource(Guid ConnectionId, string Folder, uint Epoch, uint Uid);
internal sealed record RetainedSearchOriginalSource(string SourceNamespace, string SourceId);
