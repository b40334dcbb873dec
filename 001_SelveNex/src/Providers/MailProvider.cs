/*
 * Picks a read-only mail provider for a mailbox by first parsing its region string as custom
 * connection settings. Hosted regions and custom IMAP go through the region-based overloads, POP3
 * gets one mapped transport, and any other protocol gets a responsive provider built over several
 * Exchange transports. Gmail is the only region whose worker count is clamped to 1..4.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security;

namespace SelveNex.Providers;

internal sealed class WorkMailProviderFactory : IBoundedMailProviderFactory, IReadOnlyMailProviderFactory, IScopedMailProviderFactory
{
    public IReadOnlyMailProvider Create(
        ProviderMailbox mailbox,
        ProviderMailboxCatalog catalog,
        int? maximumFolderWorkers)
    {
        // A null parse means a hosted region name rather than custom server settings; only then is
        // the CPU-based worker count used, while custom IMAP settings default to 4.
        var settings = CustomMailConnection.Parse(mailbox.Region);
        if (settings is null || settings.Protocol is CustomMailProtocol.Imap)
            return Create(mailbox.Region, maximumFolderWorkers
                ?? (settings is null
                    ? MailDownloadConcurrency.ForCpu(Environment.ProcessorCount)
                    : 4));
        if (settings.Protocol == CustomMailProtocol.Pop3)
            return new MappedMailProvider(
                mailbox,
                catalog,
                new Pop3MailboxTransport(settings));

        // Width stays within 1..4; with no caller limit on 8 processors it is Math.Min(8, 4) = 4,
        // so the extra array holds 3 transports beyond the four fixed ones, and width 1 gives an
        // empty array.
        var width = Math.Clamp(
            maximumFolderWorkers
                ?? Math.Min(Environment.ProcessorCount, 4),
            1,
            4);
        // Each call constructs a separate provider and transport over the same parsed settings.
        IReadOnlyMailProvider Transport() => new MappedMailProvider(
            mailbox, catalog, new ExchangeMailboxTransport(settings));
        return new WorkMailResponsiveProvider(
            Transport(), Transport(), Transport(), Transport(),
            Enumerable.Range(1, width - 1)
                .Select(_ => Transport())
                .ToArray(),
            TimeSpan.FromMilliseconds(500));
    }

    /// <summary>
    /// Non-Gmail regions default to the processor count capped at 64, so 128 processors yield 64
    /// workers.
    /// </summary>
    public IReadOnlyMailProvider Create(string region) =>
        Create(region, region == "google-gmail"
            ? 4
            : MailDownloadConcurrency.ForCpu(
                Environment.ProcessorCount));

    /// <summary>
    /// A requested 16 workers becomes 4 for Gmail, while other regions receive the count unchanged.
    /// </summary>
    public IReadOnlyMailProvider Create(string region, int maximumFolderWorkers) =>
        region == "google-gmail" ? WorkMailResponsiveProvider.Gmail(
            GmailClientConfiguration.Load(),
            Math.Clamp(maximumFolderWorkers, 1, 4))
        : new WorkMailResponsiveProvider(
            region, maximumFolderWorkers: maximumFolderWorkers);
}
