/*
 * Turns overlapping folder operations into one status line. Begin registers a numbered notice and
 * returns its key, Report replaces that notice's text, and End removes it, keeping a failed text
 * until cleared or a successful text for twenty seconds. Current builds the line from this state
 * on each read, using the injected clock.
 */
namespace SelveNex.Shell;

internal sealed class FolderCommandFeedback
{
    private readonly Func<DateTimeOffset> _clock;
    private readonly Dictionary<Guid, Notice> _active = new();
    private long _order;
    private string? _finished, _failure;
    private DateTimeOffset _until;

    public FolderCommandFeedback(Func<DateTimeOffset>? clock = null) => _clock = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// Leaves out the lingering success text, so this returns null once only a finished notice
    /// remains.
    /// </summary>
    internal string? ActiveOrFailed => _failure is not null || _active.Count > 0 ? Current : null;

    internal string? Current
    {
        get
        {
            if (_failure is not null)
                return _failure + (_active.Count > 0 ? $" · {_active.Count} other folder change(s) continue in the background." : "");
            // No matter how many refreshes overlap, the first visible status belongs to the oldest requester.
            if (_active.Count > 0)
                return _active.Values.MinBy(n => n.Order)!.Text + (_active.Count > 1 ? $" · {_active.Count - 1} more folder change(s) pending." : "");
            // After a successful End at 12:00:00, _until is 12:00:20, so the finished text shows
            // through 12:00:20 inclusive and is null after that.
            return _clock() <= _until ? _finished : null;
        }
    }

    internal Guid Begin(string text)
    {
        // Starting any new operation drops the previous success or failure text, so an old failure
        // no longer takes priority over the new notice.
        ClearFinished();
        var id = Guid.NewGuid();
        _active.Add(id, new Notice(++_order, text));
        return id;
    }

    internal void Report(Guid id, string text)
    {
        if (_active.TryGetValue(id, out var notice))
            _active[id] = notice with { Text = text };
    }

    internal void End(Guid id, bool succeeded)
    {
        // Unknown ids are ignored, so a second End for the same id changes nothing.
        if (!_active.Remove(id, out var notice)) return;
        if (!succeeded) _failure = notice.Text;
        else { _finished = notice.Text; _until = _clock().AddSeconds(20); }
    }

    internal void ClearFinished()
    {
        _finished = _failure = null;
        _until = DateTimeOffset.MinValue;
    }

    private sealed record Notice(long Order, string Text);
}
