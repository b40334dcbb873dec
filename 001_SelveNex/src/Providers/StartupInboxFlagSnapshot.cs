/*
 * Holds one folder's rule message flags, with its epoch, ceiling and an unmapped unread count that
 * defaults to zero.
 */
namespace SelveNex.Providers;

internal sealed record StartupInboxFlagSnapshot(
    string Folder,
    uint Epoch,
    uint Ceiling,
    IReadOnlyList<RuleMessageFlag> Items,
    int UnmappedUnread = 0);
