namespace SelveNex.Providers;

using System;
using SelveNex.LocalStore;

/// <summary>
///     The verified attachments of one opened message, with the local store and the exact saved
///     revision they were read from, so a later save reads the same bytes.
/// </summary>
internal sealed record ReceivedAttachments(ILocalMailStore Store, Guid AccountId, Guid MessageId, int ContentRevision,
    StoredMailAttachment[] Attachments);
