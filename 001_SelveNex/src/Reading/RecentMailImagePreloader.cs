/*
 * Keeps a cache, keyed by message identity, of HTML mail documents whose blocked remote images
 * have been loaded, capped at 20 messages and 24 MiB in total. WarmAsync orders the captured
 * folder's headers newest first and finds the selected message. It then visits the older messages
 * after it, then wraps to the newer ones, reading saved HTML and loading images where images were
 * blocked. Remember admits each loaded result by evicting the least recent entries. Find and Clear
 * share the same lock.
 */
using SelveNex.Providers;

namespace SelveNex.Reading;

internal sealed class RecentMailImagePreloader
{
    internal const int MessageLimit = 20;
    internal const long ByteLimit = 24L * 1024L * 1024L;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, (HtmlMailDocument Document, long Bytes, (long Received, uint Uid) Recency)> _prepared = [];
    private long _bytes;

    internal HtmlMailDocument? Find(HtmlMailDocument source)
    {
        lock (_gate)
        {
            // A missing identity yields the default tuple, so Document comes back null.
            return _prepared.GetValueOrDefault(source.MessageIdentity).Document;
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _prepared.Clear();
            _bytes = 0;
        }
    }

    internal async Task WarmAsync(
        LocalFolderHeaderSnapshot capture,
        string selectedSourceId,
        Func<ProviderHeader, CancellationToken, Task<HtmlMailDocument?>> readSavedHtml,
        IRemoteMailImageLoader remote,
        CancellationToken token)
    {
        List<(ProviderHeader Header, (long Received, uint Uid) Recency)> candidates =
            [.. capture.Headers
                .Where(header => string.Equals(header.Folder, capture.Folder, StringComparison.Ordinal))
                .Select(header => (Header: header, Recency: Recency(header)))
                .OrderByDescending(item => item.Recency)];

        // If the selected message is not among this folder's headers, nothing is warmed.
        int rank = Array.FindIndex(
            candidates.ToArray(),
            item => string.Equals(WorkMailEndpoint.SourceId(item.Header), selectedSourceId, StringComparison.Ordinal));
        if (rank < 0)
        {
            return;
        }

        // With five candidates and rank 2, the visiting order is indices 3, 4, 0, 1, capped at
        // MessageLimit.
        IEnumerable<ProviderHeader> neighbours = candidates
            .Skip(rank + 1)
            .Concat(candidates.Take(rank))
            .Select(item => item.Header)
            .Take(MessageLimit);

        foreach (ProviderHeader header in neighbours)
        {
            token.ThrowIfCancellationRequested();
            HtmlMailDocument? saved = await readSavedHtml(header, token).ConfigureAwait(false);
            if (saved is null || !saved.HasBlockedImages)
            {
                continue;
            }

            RemoteMailImageLoadResult result = await remote.LoadAsync(saved, token).ConfigureAwait(false);
            if (result.Loaded > 0)
            {
                Remember(saved.MessageIdentity, result.Document, Recency(header), token);
            }
        }
    }

    /// <summary>
    /// A missing received time sorts as oldest, and Uid breaks ties between equal times.
    /// </summary>
    private static (long Received, uint Uid) Recency(ProviderHeader header) =>
        (header.ReceivedAt?.UtcTicks ?? long.MinValue, header.Uid);

    private void Remember(
        Guid identity,
        HtmlMailDocument document,
        (long Received, uint Uid) recency,
        CancellationToken token)
    {
        long bytes = document?.ByteCount ?? 0;
        // A document larger than the whole budget could never fit, so it is skipped before
        // locking.
        if (bytes > ByteLimit)
        {
            return;
        }

        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            // Replacing an entry first removes its bytes, so _bytes keeps matching the sum of
            // stored sizes.
            if (_prepared.Remove(identity, out var previous))
            {
                _bytes -= previous.Bytes;
            }

            while (_prepared.Count >= MessageLimit || _bytes + bytes > ByteLimit)
            {
                KeyValuePair<Guid, (HtmlMailDocument Document, long Bytes, (long Received, uint Uid) Recency)> lowest = _prepared.MinBy(pair => pair.Value.Recency);
                // When even the least recent cached entry is at least as recent as the new one,
                // the new one is dropped. This keeps the cache holding the most recent messages.
                if (lowest.Value.Recency.CompareTo(recency) >= 0)
                {
                    return;
                }

                _prepared.Remove(lowest.Key);
                _bytes -= lowest.Value.Bytes;
            }

            _prepared.Add(identity, (document, bytes, recency));
            _bytes += bytes;
        }
    }
}
