namespace SelveNex.Providers;

// Retention paginates headers by UID rather than by per-page sequence ranges.
// The cursor therefore carries the admission snapshot's UID bound, not an
// assumed contiguous ordinal slice.
internal sealed record RetentionCursor(
    uint UidValidity,
    uint UidNext,
    int InitialCount,
    uint AfterUid,
    int IndexHint,
    bool SourceChanged);
