using System.Collections.Concurrent;
using System.Security;

namespace SelveNex.Providers;

// The manager's nested session and small state records (the fields that hold them are declared in
// ProviderMailboxManager.Connections.cs).
internal sealed partial class ProviderMailboxManager
{
    /// <summary>One live provider connection of a mailbox; counters are updated with Interlocked.</summary>
    private sealed class Session(ProviderMailbox mailbox, IReadOnlyMailProvider provider, SecureString sendingSecret)
    {
        internal ProviderMailbox Mailbox { get; } = mailbox;
        internal IReadOnlyMailProvider Provider { get; } = provider;
        /// <summary>The session's own read-only copy of the password, used for SMTP.</summary>
        internal SecureString SendingSecret { get; } = sendingSecret;
        internal DateTimeOffset ConnectedAt { get; } = DateTimeOffset.UtcNow;
        internal readonly CapturePerformance Performance = new();
        internal long SavedMessages;
        internal long SavedBytes;
    }

    /// <summary>Holds the responder source gate until disposed (Dispose is in ProviderMailboxManager.NestedTypes.cs).</summary>
    private sealed partial class ResponderSourceLease(SemaphoreSlim gate)
    {
        private SemaphoreSlim? _gate = gate;
    }

    /// <summary>A password kept after the session was dropped, so a later Get Mail can reconnect.</summary>
    private sealed record RetryCredential(ProviderMailbox Mailbox, SecureString Secret);

    /// <summary>One per-message capture gate, shared by every batch that holds the same message.</summary>
    private sealed class CaptureReservation
    {
        internal readonly SemaphoreSlim Gate = new(1, 1);
        internal int Users;
    }

    /// <summary>Runs its release action once, when disposed.</summary>
    private sealed class CaptureLease(Action release) : IDisposable
    {
        private Action? _release = release;
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    private sealed record PreparedFolderAction(FolderActionPlan Plan, FolderActionMembership Membership, Session Session, DateTimeOffset Expires);

    private sealed record PreparedFolderDeletion(FolderDeletionReview Review, Session Session, DateTimeOffset Expires);

    private sealed record PreparedRemoval(FolderRemovalReview Review, RemovalIdentityScope Snapshot, string Destination,
        IncomingPurgeChunk[]? Incoming, DateTimeOffset Expires);

    /// <summary>Counts the documents of one index pass against the totals read when it began.</summary>
    private sealed class IndexProgressBatch(bool backfill, long headerTotal, long originalTotal)
    {
        private long _headers;
        private long _originals;
        internal bool Backfill { get; } = backfill;

        /// <summary>Adds a committed page; false once the counts no longer fit the totals.</summary>
        internal bool Commit(bool originals, LocalStore.IndexSourcePage page, long checkpoint)
        {
            if (checkpoint < 0) return false;
            var done = originals ? Interlocked.Add(ref _originals, page.SourceRows) : Interlocked.Add(ref _headers, page.SourceRows);
            return done <= (originals ? originalTotal : headerTotal);
        }

        internal MailboxIndexProgress Snapshot() => new(
            Backfill ? MailboxIndexPhase.Backfill : MailboxIndexPhase.CatchingUp,
            Backfill ? MailboxIndexProgress.Indexing.Status : MailboxIndexProgress.CatchingUp.Status,
            Interlocked.Read(ref _headers) + Interlocked.Read(ref _originals), headerTotal + originalTotal);
    }
}

/// <summary>A confirmed whole-folder action: the folder, the action and how many messages it covers.</summary>
internal sealed record FolderActionPlan(Guid PlanId, ProviderMailbox Mailbox, string Folder, MailMessageAction Action, int Count);

/// <summary>Progress of a whole-folder action.</summary>
internal sealed record FolderActionProgress(int Completed, int Total, string Stage);

/// <summary>The outcome of a whole-folder action; a stopped action names why.</summary>
internal sealed record FolderActionResult(int Completed, int Total, bool Succeeded, string? StopCode = null, string? StopDetail = null);
