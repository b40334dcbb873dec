/*
 * Fetches headers for a list of UIDs. When a fetch fails with a source fetch failure, it
 * reconnects and splits the list into halves recursively until each failing UID stands alone. Such
 * a UID gets whatever header the unavailable callback produces. Results keep the input order
 * because each left half is placed before its right half. Other exceptions pass through unchanged.
 */
#nullable enable

namespace SelveNex.Providers
{
    internal static class HeaderFetchRecovery
    {
        internal static async Task<IReadOnlyList<ProviderHeader>> ReadAsync(
            IReadOnlyList<uint> uids,
            Func<IReadOnlyList<uint>, CancellationToken, Task<IReadOnlyList<ProviderHeader>>> fetch,
            Func<CancellationToken, Task> reconnect,
            Func<uint, CancellationToken, Task<ProviderHeader>> unavailable,
            CancellationToken token,
            bool failedAlready = false)
        {
            token.ThrowIfCancellationRequested();
            if (uids.Count == 0) return [];
            // failedAlready skips the first attempt on the whole list. The recursive calls leave
            // it false, so each half is still tried once as a batch.
            if (!failedAlready)
            {
                try
                {
                    var values = await fetch(uids, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    return values;
                }
                catch (Exception exception) when (MailConnectionFailure.IsSourceFetchFailure(exception))
                {
                    await reconnect(token).ConfigureAwait(false);
                }
            }

            token.ThrowIfCancellationRequested();
            // A single UID that has already failed is not fetched again; the unavailable callback
            // supplies its header.
            if (uids.Count == 1) return [await unavailable(uids[0], token).ConfigureAwait(false)];
            // For example, 5 UIDs split into 2 and 3. The halves run one after the other, so their
            // reconnects never overlap.
            var half = uids.Count / 2;
            var left = await ReadAsync(uids.Take(half).ToArray(), fetch, reconnect,
                unavailable, token).ConfigureAwait(false);
            var right = await ReadAsync(uids.Skip(half).ToArray(), fetch, reconnect,
                unavailable, token).ConfigureAwait(false);
            return left.Concat(right).ToArray();
        }
    }
}
