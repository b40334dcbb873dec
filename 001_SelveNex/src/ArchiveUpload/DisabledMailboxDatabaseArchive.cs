/*
 * Implements the mailbox database archive as permanently inactive. It reports that it is not
 * configured and gives a fixed all-false state with a notice, and refreshing returns that same
 * state. Enabling fails, and every other operation completes at once without doing work.
 * FolderDatabaseState holds per-folder archive counts and reduces them to a one-line status label.
 */
using System.Threading;
using System.Threading.Tasks;
using SelveNex.LocalStore;
using SelveNex.Providers;

namespace SelveNex.ArchiveUpload;

internal sealed class DisabledMailboxDatabaseArchive : IMailboxDatabaseArchive
{
    public bool IsConfigured => false;

    /// <summary>
    /// Subscribers are discarded, so Changed never fires.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    /// <summary>
    /// The mailbox id is ignored, and each call builds a new, identical state.
    /// </summary>
    public MailboxDatabaseState CachedState(Guid mailbox)
        => new(
            false,
            false,
            false,
            false,
            false,
            0,
            0,
            0,
            null,
            0,
            "Database storage has not been activated for this release. Local Get Mail remains available.");

    public Task<MailboxDatabaseState> RefreshAsync(ProviderMailbox mailbox, CancellationToken token)
        => Task.FromResult(CachedState(mailbox.Id));

    /// <summary>
    /// Returns a faulted task rather than throwing, so the DatabaseArchiveException with code
    /// "service_unavailable" surfaces when the caller awaits it.
    /// </summary>
    public Task SetEnabledAsync(ProviderMailbox mailbox, bool enabled, CancellationToken token)
        => Task.FromException(new DatabaseArchiveException("service_unavailable", false));

    public Task RunPassAsync(ProviderMailbox mailbox, int? maximumNewOriginals, CancellationToken token)
        => Task.CompletedTask;

    public Task RetryAsync(ProviderMailbox mailbox, CancellationToken token)
        => Task.CompletedTask;

    public Task ResumeAsync(CancellationToken token)
        => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

internal sealed record FolderDatabaseState(
    bool Checked = false,
    bool Enabled = false,
    long Originals = 0,
    long Queued = 0,
    long Retained = 0,
    long? Projected = null,
    long Failed = 0,
    DateTimeOffset? VerifiedAt = null,
    bool NeedsAttention = false,
    ArchiveCaptureSizeCounts KeptLocal = default)
{
    /// <summary>
    /// Checks run in order: unchecked, then failures or attention, then waiting, saved, kept-local
    /// and enabled labels, then paused or off. For example, Checked, Enabled, Queued 0 and
    /// Projected 1200 give "Database archive · 1,200 saved", with grouping from the current
    /// culture.
    /// </summary>
    internal string Summary => Checked
        ? Failed > 0 ? "Database archive · Needs attention" : NeedsAttention ? "Database archive · Needs attention" : Enabled
            ? Queued > 0 ? $"Database archive · {Queued:N0} waiting" : Projected is not long saved
                ? KeptLocal.Total > 0 ? $"Database archive · {KeptLocal.Total:N0} kept locally" : "Database archive · Enabled"
                : $"Database archive · {saved:N0} saved"
            : Retained > 0 ? "Database archive · Paused" : "Database archive · Off"
        : "Database archive · Checking status…";
}
