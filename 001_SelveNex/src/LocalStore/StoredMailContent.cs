/*
 * Stored message text with nullable source identifiers and raw MIME hash; the Attachments array
 * itself is non-nullable.
 */
namespace SelveNex.LocalStore;

internal sealed record StoredMailContent(
	MailTextContent Text,
	string? SourceNamespace,
	string? SourceId,
	string? RawMimeHash,
	StoredMailAttachment[] Attachments);
