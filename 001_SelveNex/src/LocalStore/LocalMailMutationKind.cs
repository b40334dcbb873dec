/*
 * Kinds of change a local mutation applies to a stored message.
 */
namespace SelveNex.LocalStore;

internal enum LocalMailMutationKind
{
    SetUnread,
    SetFlagged,
    Archive,
    Delete,
    Restore,
    SetProviderMissing
}
