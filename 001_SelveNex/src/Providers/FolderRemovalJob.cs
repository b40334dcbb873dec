/*
 * Records one folder removal job as an immutable record, with two checks that read its action,
 * state text, destination and deferred-move fields.
 */
using System;

namespace SelveNex.Providers;

internal sealed record FolderRemovalJob(
	Guid Operation,
	ProviderMailbox Mailbox,
	string Folder,
	MailMessageAction Action,
	uint Epoch,
	uint Ceiling,
	int Count,
	bool Complete,
	int Chunks,
	int NextChunk,
	bool LocalApplied,
	string State,
	string Notice,
	DateTimeOffset CreatedAt,
	string[]? AffectedFolders = null,
	string? Destination = null,
	bool SingleMessage = false,
	bool DestinationUnreadApplied = false,
	int DestinationUnreadCount = 0,
	bool DeferredMapped = false,
	bool DeferredAttention = false,
	string? DeferredEmptyFolder = null,
	int DeferredCount = 0,
	DateTimeOffset? DeferredAt = null,
	long DeferredRevision = 0,
	bool FromDeferredMove = false,
	int ObservedMoveThrough = 0)
{
	/// <summary>
	/// True only for a Delete stuck in NeedsAttention with chunks beyond ObservedMoveThrough, whose
	/// deferred messages (DeferredCount above zero) target an unmapped empty folder equal to
	/// Destination.
	/// </summary>
	internal bool AwaitingUnmappedEmpty =>
		Action == MailMessageAction.Delete &&
		State == "NeedsAttention" &&
		NextChunk > ObservedMoveThrough &&
		DeferredAttention &&
		!DeferredMapped &&
		DeferredCount > 0 &&
		DeferredEmptyFolder is not null &&
		DeferredEmptyFolder == Destination;

	/// <summary>
	/// Any state other than Completed counts, so NeedsAttention jobs also match.
	/// </summary>
	internal bool IsMovingInto(string folder) => Action == MailMessageAction.Delete && State != "Completed" && Destination == folder;
}
