/*
 * Immutable import record for one account's message; omitted attachments and raw MIME stay null,
 * both flags false, folder Inbox.
 */
using System;

namespace SelveNex.LocalStore;

internal sealed record LocalMailImport(
	Guid AccountId,
	string SourceNamespace,
	string SourceId,
	MailTextContent Content,
	ImportedMailAttachment[]? Attachments = null,
	byte[]? RawMime = null,
	bool IsUnread = false,
	bool IsFlagged = false,
	LocalMailFolder Folder = LocalMailFolder.Inbox);
