/*
 * Immutable attachment record for import; Bytes is null when the caller omits it.
 */
namespace SelveNex.LocalStore;

internal sealed record ImportedMailAttachment(
	string Key,
	string FileName,
	string ContentType,
	byte[]? Bytes = null);
