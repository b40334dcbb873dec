/*
 * Holds a message id and unread state with an active flag that End clears, read with volatile
 * semantics across threads.
 */
using System.Threading;

namespace SelveNex.Workspace;

internal sealed class MailReadPreview(Guid id, bool unread)
{
    private int _active = 1;
    internal Guid Id { get; } = id;
    internal bool Unread { get; } = unread;
    internal bool Active => Volatile.Read(ref _active) != 0;
    internal void End() => Interlocked.Exchange(ref _active, 0);
}
