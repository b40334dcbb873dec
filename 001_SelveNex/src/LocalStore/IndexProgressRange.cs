/*
 * Record of indexing progress counts, with a shared all-zero Empty value.
 */
namespace SelveNex.LocalStore;

internal sealed record IndexProgressRange(long Total, long Done, long Through = 0)
{
    internal static readonly IndexProgressRange Empty = new(0, 0);
}
