/*
 * Holds the content, recipients, files, flags and reply headers of a saved composer draft.
 * SignatureId is the only optional parameter and defaults to null.
 */
using Ixberex.Editor.Email.Composer;

namespace SelveNex.Composition;

internal sealed record SavedComposerDraft(
    string Id,
    string Identity,
    string Subject,
    string Html,
    string Text,
    DraftRecipient[] Recipients,
    DraftFile[] Files,
    EmailDraftImportance Importance,
    EmailDraftSensitivity Sensitivity,
    string MessageId,
    string InReplyTo,
    string[] References,
    string SignatureId = null);
