/*
 * Declares two internal status endpoint ports. One fetches a grant for an origin and task id. The
 * other reads a task's snapshot, or its events after a cursor string.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace SelveNex.Responders;

internal interface IStatusEndpointAccess
{
	Task<StatusEndpointGrant> GetAsync(Uri origin, Guid taskId, CancellationToken token);
}

internal interface IStatusEndpointReader
{
	Task<StatusEndpointSnapshot> SnapshotAsync(Guid taskId, CancellationToken token);
	Task<StatusEndpointEvents> EventsAsync(Guid taskId, string after, CancellationToken token);
}
