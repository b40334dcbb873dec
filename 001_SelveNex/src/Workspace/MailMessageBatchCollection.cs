/*
 * Replaces the whole contents of an observable list of mail message items in one call, bracketed
 * by the Replacing and Replaced events. When the old and new lists share items, their lengths and
 * their changed items each differ by at most 128, and the shared items keep the same relative
 * order, only the changed rows are removed and inserted. Otherwise the backing list is swapped
 * silently and a single Reset is raised.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SelveNex.Workspace;

internal sealed class MailMessageBatchCollection : ObservableCollection<MailMessageItem>
{
    internal event EventHandler? Replacing;
    internal event EventHandler? Replaced;
    internal void ReplaceWith(IReadOnlyList<MailMessageItem> rows, bool distinctView = false)
    {
        // An identical sequence is a no-op and raises neither event; distinctView skips this check
        // and also forces the full reset path below.
        if (!distinctView && this.SequenceEqual(rows)) return;
        HashSet<MailMessageItem>? previous = null, next = null;
        bool minimalReorder = false;
        if (!distinctView && Count > 0 && Math.Abs(Count - rows.Count) <= 128)
        {
            previous = new(this, ReferenceEqualityComparer.Instance);
            next = new(rows, ReferenceEqualityComparer.Instance);
            // Set sizes equal to the counts rule out duplicate references, which the index-based
            // diff cannot handle. Example: old A,B,C and new B,C,D; removing A leaves B,C, then D
            // is inserted at index 2.
            minimalReorder = previous.Count == Count && next.Count == rows.Count
                && previous.Any(next.Contains)
                && (previous.Count(row => !next.Contains(row))
                    + next.Count(row => !previous.Contains(row))) <= 128
                && this.Where(next.Contains).SequenceEqual(rows.Where(previous.Contains));
        }
        CheckReentrancy();
        Replacing?.Invoke(this, EventArgs.Empty);
        try
        {
            if (minimalReorder)
            {
                // Removal runs from the end so the indices still to be visited stay valid.
                for (int i = Count - 1; i >= 0; i--)
                    if (!next!.Contains(this[i])) RemoveAt(i);
                for (int i = 0; i < rows.Count; i++)
                    if (!previous!.Contains(rows[i])) Insert(i, rows[i]);
            }
            else
            {
                // Writing to Items bypasses per-item notifications; the three raises below
                // announce the whole change once.
                Items.Clear();
                foreach (MailMessageItem row in rows) Items.Add(row);
                OnPropertyChanged(new(nameof(Count)));
                OnPropertyChanged(new("Item[]"));
                OnCollectionChanged(new(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            }
        }
        finally { Replaced?.Invoke(this, EventArgs.Empty); }
    }
}
