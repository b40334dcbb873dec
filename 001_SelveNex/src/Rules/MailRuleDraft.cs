/*
 * Keeps an edited copy of a mail rule with an undo history capped at 100 entries. Replace and Undo
 * each advance EditRevision and raise Changed. TryApplyProposal applies a proposal only if the
 * caller saw the current EditRevision.
 */
using System.Collections;
using System.Collections.Generic;

namespace SelveNex.Rules;

internal sealed class MailRuleDraft
{
    private readonly Stack<MailRule> _undo = new();

    internal MailRuleDraft(MailRule initial) => Current = initial;
    internal MailRule Current { get; private set; }
    internal long EditRevision { get; private set; }
    internal bool CanUndo => _undo.Count > 0;
    internal event EventHandler? Changed;

    internal void Replace(MailRule next)
    {
        // Id, Revision, MailboxId and ConnectionId must stay fixed across edits.
        if (next.Id != Current.Id || next.Revision != Current.Revision
            || next.MailboxId != Current.MailboxId || next.ConnectionId != Current.ConnectionId)
            throw new InvalidOperationException("A draft cannot change the rule or mailbox identity.");
        // A rule equal to Current adds no undo entry, revision bump or event.
        if (next == Current)
            return;
        if (EditRevision == long.MaxValue)
            throw new InvalidOperationException("Draft revision exhausted.");
        // At 100 entries the oldest is dropped. Take(99) yields the newest 99 top-first, and
        // Reverse restores bottom-first order so the newest stays on top after re-pushing.
        if (_undo.Count >= 100)
        {
            var retained = _undo.Take(99).Reverse().ToArray();
            _undo.Clear();
            foreach (var rule in retained) _undo.Push(rule);
        }
        _undo.Push(Current);
        Current = next;
        EditRevision++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal bool TryApplyProposal(long expectedEditRevision, MailRule proposal)
    {
        // A stale expectedEditRevision means another edit landed after the proposal was built, so
        // it is refused.
        if (expectedEditRevision != EditRevision
            || proposal.Id != Current.Id || proposal.Revision != Current.Revision
            || proposal.MailboxId != Current.MailboxId || proposal.ConnectionId != Current.ConnectionId)
            return false;
        proposal.Validate();
        Replace(proposal);
        return true;
    }

    internal bool Undo()
    {
        if (_undo.Count == 0) return false;
        if (EditRevision == long.MaxValue)
            throw new InvalidOperationException("Draft revision exhausted.");
        // Undo pops without saving Current, so there is no redo; it still counts as a new edit
        // revision.
        Current = _undo.Pop();
        EditRevision++;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
