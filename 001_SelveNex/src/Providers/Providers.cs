/*
 * Immutable records for provider mail data: a message's explicit read, flag and removal state, an
 * attempted message action, and folder inventories with check and change times. They compare by
 * value and are changed by copying.
 */
using System;
using System.Collections.Generic;

namespace SelveNex.Providers;

/// <summary>
/// Unread and Flagged are nullable, so null is a state distinct from false; AppliedAt defaults to
/// default(DateTimeOffset), not the current time.
/// </summary>
internal sealed record ProviderExplicitState(
    ProviderHeader Header,
    bool? Unread,
    bool? Flagged,
    bool Removed,
    string Destination,
    DateTimeOffset AppliedAt = default,
    bool ServerConfirmed = false,
    bool? LastObservedUnread = null,
    DateTimeOffset? LastReadObservedAt = null,
    Guid? PendingFlag = null,
    bool? LastObservedFlagged = null,
    DateTimeOffset? LastFlagObservedAt = null);

/// <summary>
/// Result stays null unless a value is supplied.
/// </summary>
internal sealed record ProviderActionAttempt(
    Guid Operation,
    ProviderHeader Header,
    MailMessageAction Action,
    string Destination,
    string State,
    ProviderActionResult? Result = null);

internal sealed record DownloadFolderInventory(
    DateTimeOffset CheckedAt,
    string[] FolderKeys,
    DateTimeOffset? ChangedAt = null);

/// <summary>
/// CheckedAt may be null here, unlike in DownloadFolderInventory.
/// </summary>
internal sealed record CatalogDownloadInventory(
    IReadOnlyList<ProviderFolder> Folders,
    DateTimeOffset? CheckedAt,
    string Stamp,
    IReadOnlyDictionary<string, DateTimeOffset> UnavailableFolders,
    DateTimeOffset? ChangedAt = null);
