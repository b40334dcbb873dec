using SelveNex.LocalStore;

namespace SelveNex.Providers;

/// <summary>A mailbox's search index settings; CleanupPending while a changed mode is applied.</summary>
internal sealed record SearchIndexPreference(MailboxSearchIndexSettings Settings, bool CleanupPending);

/// <summary>When a mailbox's search headers (and bodies) were last checked against the server.</summary>
internal sealed record SearchMailboxCheckpoint(DateTimeOffset CheckedAt, DateTimeOffset? BodiesCheckedAt);
