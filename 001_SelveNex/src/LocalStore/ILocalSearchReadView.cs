using SelveNex.Intelligence;

namespace SelveNex.LocalStore;

/// <summary>
/// A read view that projects a saved search result onto the mailbox's current folders, or hides it
/// (null). The provider catalog's search read view is the one the manager passes to SearchAsync.
/// </summary>
internal interface ILocalSearchReadView
{
    LocalSearchDocument? Project(StoredMailMessage message, LocalSearchDocument document,
        LocalSearchQuery query, bool includeDeleted);
}
