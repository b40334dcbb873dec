/*
 * Saves knowledge profiles and adds or removes their documents, and holds the shared helpers every
 * command uses. Document changes read the profile, change its document list and save it through
 * SaveProfileAsync, whose revision check rejects concurrent edits. ChangeAsync is the single write
 * path: it raises Changed after the store reports a change. Need, Text, address and
 * message-snapshot validation throw ResponderException codes that the commands pass to callers.
 */
using System.Net.Mail;

namespace SelveNex.Responders;

/// <summary>
/// Durable user action, background processing, delivery, context, and
/// work-status transitions.
/// </summary>
/// <remarks>
/// Sending can only continue after its sending ledger entry has been committed.
/// If the process disappears while waiting for SMTP, the next run reconciles the
/// entry instead of assuming whether the message was submitted.
/// </remarks>
internal sealed partial class ResponderWorkspace
{
    /// <summary>
    /// Raised after every store update that reports a change. Exceptions thrown by handlers are
    /// discarded.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// A profile may hold at most 30 documents with distinct ids and no more than 524,288
    /// characters of document text in total.
    /// </summary>
    public Task<KnowledgeProfile> SaveProfileAsync(KnowledgeProfile profile, CancellationToken token = default)
    {
        if (profile.Id == Guid.Empty || profile.Revision < 0 || profile.Documents is null ||
            profile.Documents.Length > 30) throw new ResponderException("invalid_profile", "Knowledge profile is invalid.");
        Text(profile.Name, 120, "Profile name", required: true);
        Text(profile.Facts, 65536, "Business facts");
        foreach (KnowledgeDocument document in profile.Documents) ValidateDocument(document);
        if (profile.Documents.Select(static d => d.Id).Distinct().Count() != profile.Documents.Length ||
            profile.Documents.Sum(static d => d.Text.Length) > 524288)
            throw new ResponderException("context_limit", "This profile has too much document text.");
        return ChangeAsync(state =>
        {
            if ((state.Profiles.SingleOrDefault(p => p.Id == profile.Id)?.Revision ?? 0) != profile.Revision)
                throw new ResponderException("conflict", "This profile changed. Refresh before saving.");
            KnowledgeProfile saved = profile with { Revision = checked(profile.Revision + 1) };
            // Conversations whose responders use this profile have their open jobs cancelled,
            // because each job records the knowledge revision it was built against.
            HashSet<Guid> affected = state.Responders
                .Where(r => r.KnowledgeProfileId == profile.Id)
                .Select(static r => r.Id)
                .ToHashSet();
            state = Invalidate(state, state.Conversations.Where(c => affected.Contains(c.ResponderId)).Select(static c => c.Id), "Knowledge changed. Generate a fresh response.");
            state = state with { Profiles = state.Profiles.Where(p => p.Id != saved.Id).Append(saved).ToArray() };
            return (Activity(state, null, $"Knowledge profile saved: {saved.Name}", "Saved"), saved);
        }, token);
    }

    /// <summary>
    /// The digest must be exactly 64 hexadecimal digits in either case, and the Text call above has
    /// already rejected null values and NUL characters.
    /// </summary>
    private static void ValidateDocument(KnowledgeDocument document)
    {
        if (document is null || document.Id == Guid.Empty || !Enum.IsDefined(document.State))
            throw new ResponderException("invalid_document", "Document metadata is invalid.");
        Text(document.Name, 255, "Document name", required: true);
        Text(document.Text, 131072, "Document text");
        Text(document.Sha256, 64, "Document digest", required: true);
        if (document.Sha256.Length != 64 || document.Sha256.Any(static c => !Uri.IsHexDigit(c)))
            throw new ResponderException("invalid_document", "Document digest is invalid.");
    }

    /// <summary>
    /// The profile is read outside a transaction. If it changes before the save, the revision check
    /// in SaveProfileAsync throws a conflict.
    /// </summary>
    public async Task<KnowledgeProfile> AddDocumentAsync(Guid profileId, string path, CancellationToken token = default)
    {
        KnowledgeDocument document = await ResponderDocumentReader.ReadAsync(path, token).ConfigureAwait(false);
        KnowledgeProfile current = await _store.ReadAsync(s => Need(s.Profiles, p => p.Id == profileId, "Knowledge profile"), token).ConfigureAwait(false);
        return await SaveProfileAsync(current with { Documents = current.Documents.Append(document).ToArray() }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// An unknown document id leaves the list unchanged, but the profile is still saved with a
    /// higher revision.
    /// </summary>
    public async Task<KnowledgeProfile> RemoveDocumentAsync(Guid profileId, Guid documentId, CancellationToken token = default)
    {
        KnowledgeProfile current = await _store.ReadAsync(s => Need(s.Profiles, p => p.Id == profileId, "Knowledge profile"), token).ConfigureAwait(false);
        return await SaveProfileAsync(current with { Documents = current.Documents.Where(d => d.Id != documentId).ToArray() }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws ObjectDisposedException after disposal. Changed is raised only when the store reports
    /// a change, and handler exceptions are swallowed, so an already committed update is never
    /// reported to the caller as a failure.
    /// </summary>
    private async Task<T> ChangeAsync<T>(Func<ResponderSnapshot, (ResponderSnapshot State, T Result)> update,
        CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        (T result, bool changed) = await _store.UpdateAsync(update, token).ConfigureAwait(false);
        if (changed) try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
        return result;
    }

    /// <summary>
    /// Zero matches throw not_found. SingleOrDefault throws InvalidOperationException when more
    /// than one item matches.
    /// </summary>
    private static T Need<T>(IEnumerable<T> items, Func<T, bool> match, string name) where T : class =>
        items.SingleOrDefault(match) ?? throw new ResponderException("not_found", $"{name} was not found.");

    /// <summary>
    /// Null is rejected even for optional fields, as are NUL characters. `required` additionally
    /// rejects empty or whitespace-only text.
    /// </summary>
    private static void Text(string? value, int maximum, string label, bool required = false)
    {
        if (value is null || value.Length > maximum || value.Contains('\0') || (required && string.IsNullOrWhiteSpace(value)))
            throw new ResponderException("invalid_input", $"{label} is missing or too long.");
    }

    private static bool LooksLikeAddress(string value) =>
        value.Length <= 320 && !value.Any(char.IsControl) &&
        MailAddress.TryCreate(value, out MailAddress? parsed) &&
        parsed.Address.Equals(value, StringComparison.OrdinalIgnoreCase) && value.Contains('@');

    private static void Address(string value)
    {
        if (!LooksLikeAddress(value)) throw new ResponderException("invalid_recipient", "Choose one complete recipient email address.");
    }

    /// <summary>
    /// Limits a snapshot to 64 non-null messages with at most 1,048,576 body characters in total.
    /// The sum uses long so it cannot overflow. Each message has field length limits, at most 100
    /// references, and threading ids of at most 998 characters with no control characters.
    /// </summary>
    private static ResponderMessage[] Messages(ResponderMessage[] messages)
    {
        if (messages is null || messages.Length > 64 || messages.Any(static m => m is null) ||
            messages.Sum(static m => (long)m.Body.Length) > 1_048_576)
            throw new ResponderException("context_limit", "Select a smaller conversation context.");
        foreach (ResponderMessage message in messages)
        {
            Text(message.Id, 2048, "Message identity", required: true);
            Text(message.Sender, 2048, "Sender");
            Text(message.Subject, 2048, "Subject");
            Text(message.Body, 131072, "Message body");
            if (message.References?.Length > 100 ||
                message.References?.Any(static r => r is null || r.Length > 998 || r.Any(char.IsControl)) == true ||
                message.MessageId is { } messageId && (messageId.Length > 998 || messageId.Any(char.IsControl)) ||
                message.InReplyTo is { } parent && (parent.Length > 998 || parent.Any(char.IsControl)))
                throw new ResponderException("invalid_identity", "Message threading metadata is invalid.");
        }
        // Message Ids must be unique under ordinal comparison.
        if (messages.Select(static m => m.Id).Distinct(StringComparer.Ordinal).Count() != messages.Length)
            throw new ResponderException("duplicate_identity", "The same source message was supplied more than once.");
        // The result is sorted by ReceivedAt and then by Id, so equal snapshots compare equal in
        // ObserveConversation whatever order they arrived in.
        return messages.OrderBy(static m => m.ReceivedAt).ThenBy(static m => m.Id, StringComparer.Ordinal).ToArray();
    }
}
