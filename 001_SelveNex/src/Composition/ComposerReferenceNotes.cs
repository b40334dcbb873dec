/*
 * Keeps one text note guarded by a revision number, so a save succeeds only against the revision
 * the caller last saw. Save arguments are validated first. The in-memory preview store then
 * applies the compare-and-bump rule under a lock and returns the resulting note.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelveNex.Providers;

namespace SelveNex.Composition;

/// <summary>Optimistic reference note for one open composer.</summary>
internal interface IComposerReferenceNotes
{
    Task<ComposerReferenceNote> ReadAsync(CancellationToken token);
    Task<ComposerReferenceNote> SaveAsync(string text, long expectedRevision, CancellationToken token);
}

/// <summary>
/// ToString shows only the revision number, so the note text stays out of formatted output.
/// </summary>
internal sealed record ComposerReferenceNote(string Text, long Revision) { public override string ToString() => $"Draft note revision {Revision}"; }

internal static class ComposerReferenceNotes
{
    internal const int MaximumCharacters = 16_000;
    internal static ComposerReferenceNote Empty { get; } = new(string.Empty, 0);
    internal static void ValidateSave(string text, long expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The limit is inclusive and counts UTF-16 chars: 16,000 passes and 16,001 throws.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(text.Length, MaximumCharacters);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
    }
    /// <summary>
    /// With current revision 3, expected 3 and new text, the result is revision 4. Expected 2
    /// throws a conflict. Identical text returns the current note without a bump, and checked turns
    /// a bump past long.MaxValue into an OverflowException.
    /// </summary>
    internal static ComposerReferenceNote Update(ComposerReferenceNote current, string text, long expectedRevision)
    {
        if (current.Revision != expectedRevision) throw new ProviderMailboxException("draft_notes_conflict");
        return current.Text == text ? current : new ComposerReferenceNote(text, checked(current.Revision + 1));
    }
}

internal sealed class PreviewComposerReferenceNotes : IComposerReferenceNotes
{
    private readonly object _gate = new();
    private ComposerReferenceNote _note = ComposerReferenceNotes.Empty;
    public Task<ComposerReferenceNote> ReadAsync(CancellationToken token) { lock (_gate) { token.ThrowIfCancellationRequested(); return Task.FromResult(_note); } }
    public Task<ComposerReferenceNote> SaveAsync(string text, long expectedRevision, CancellationToken token)
    {
        // Bad arguments throw before the lock is taken or any state is touched.
        ComposerReferenceNotes.ValidateSave(text, expectedRevision);
        // Compare and replace are atomic, so when two saves carry the same expected revision, the
        // first wins and the second gets a conflict.
        lock (_gate) { token.ThrowIfCancellationRequested(); _note = ComposerReferenceNotes.Update(_note, text, expectedRevision); return Task.FromResult(_note); }
    }
}
