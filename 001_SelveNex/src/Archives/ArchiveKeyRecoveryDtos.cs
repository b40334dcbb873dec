/*
 * Describes a portable archive's readiness and the exception raised for archive service problems.
 */
namespace SelveNex.Archives;

internal sealed record PortableArchiveState(string Status, string? Root = null, bool IsReady = false, Guid? ArchiveId = null, string? OwnerSubject = null, bool CanUnlock = false, bool IsBusy = false);

internal sealed class PortableArchiveException(string message) : Exception(message);
