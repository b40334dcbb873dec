/*
 * Stored attachment metadata without bytes; Length and BlobHash are nullable, so either may be
 * absent.
 */
namespace SelveNex.LocalStore;

internal sealed record StoredMailAttachment(
	string Key,
	string FileName,
	string ContentType,
	long? Length,
	string? BlobHash);
