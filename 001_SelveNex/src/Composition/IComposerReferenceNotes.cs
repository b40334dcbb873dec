/*
 * Reads and saves the composer reference note, passing an expected revision with each save.
 */
namespace SelveNex.Composition;

internal interface IComposerReferenceNotes
{
    Task<ComposerReferenceNote?> ReadAsync(CancellationToken token);
    Task<ComposerReferenceNote?> SaveAsync(string text, long expectedRevision, CancellationToken token);
}
