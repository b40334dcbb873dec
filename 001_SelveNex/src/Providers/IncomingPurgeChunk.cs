/*
 * Immutable record for one indexed chunk of a purge operation, compared by value.
 */
namespace SelveNex.Providers;

internal sealed record IncomingPurgeChunk(Guid Operation, int Index, Guid Receipt, int Count, int Unread);
