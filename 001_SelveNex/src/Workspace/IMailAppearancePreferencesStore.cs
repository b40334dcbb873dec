/*
 * Loads and saves mail layout state; async save defaults to the synchronous save.
 */
namespace SelveNex.Workspace;

interface IMailAppearancePreferencesStore
{
    MailLayoutState LoadOrDefault();

    bool TrySave(MailLayoutState state);

    Task<bool> TrySaveAsync(MailLayoutState state) => Task.FromResult(TrySave(state));
}
