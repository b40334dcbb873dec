namespace SelveNex.Providers;

// Moved out of MailProvider.cs so the IMAP providers build while the provider factory waits for
// the catalog.
internal sealed record StartupInboxFlagSnapshot(
    string Folder,
    uint Epoch,
    uint Ceiling,
    IReadOnlyList<RuleMessageFlag> Items,
    int UnmappedUnread = 0);
