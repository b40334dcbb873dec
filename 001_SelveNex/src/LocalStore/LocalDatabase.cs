/*
 * Small immutable records for the local store: capture size tallies, original-message references
 * and presence, index search scope, and a page of indexed source documents.
 */
namespace SelveNex.LocalStore;

/// <summary>
/// Total is computed on each read from the two counts, so it never drifts from them.
/// </summary>
internal readonly record struct ArchiveCaptureSizeCounts(long TooLarge = 0, long Empty = 0) { internal long Total => TooLarge + Empty; }
internal sealed record LocalOriginalReference(string SourceId, Guid? ExpectedMessageId);
internal sealed record LocalOriginalPresence(bool IsSaved, string? Issue = null);
internal sealed record IndexSearchScope(string KeysJson, long UncoveredThrough, long Watermark);
internal sealed record IndexSourcePage(List<LocalIndexDocument> Documents, List<string> Removed, long Last, bool More, int SourceRows, long First);
