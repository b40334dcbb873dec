using System.Collections.ObjectModel;
using SelveNex.Intelligence;

namespace SelveNex.Workspace;

/// <summary>
/// The built-in sample mailbox, held in memory only, for the preview and the windowless smoke run.
/// </summary>
internal sealed class PreviewMailboxDataSource : IMailboxDataSource
{
    public string DisplayName => "Preview mailbox";
    public IReadOnlyList<MailFolderItem> Folders { get; } = MailboxPreviewSamples.CreateFolders();
    public ObservableCollection<MailMessageItem> Messages { get; } = new(MailboxPreviewSamples.CreateMessages());
}

/// <summary>
/// Lexical search over the messages of a preview mailbox. Smart and Deep match every word of the
/// query anywhere in the sender, address, subject, preview or body; Exact matches the whole query
/// as one phrase. Hits are ranked by how many fields matched, then by list order.
/// </summary>
internal sealed class PreviewEmailIntelligenceSearch(ObservableCollection<MailMessageItem> messages) : IEmailIntelligenceSearch
{
    public EmailSearchCapabilities Capabilities { get; } = new(true, false, false, false, false);

    public ValueTask<EmailSearchResult> SearchAsync(EmailSearchRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var query = request.Query?.Trim() ?? "";
        var terms = request.Mode == EmailSearchMode.Exact
            ? [query]
            : query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var rows = messages.ToArray();
        var hits = new List<(EmailSearchHit Hit, int Order)>();
        for (var index = 0; terms.Length > 0 && query.Length > 0 && index < rows.Length; index++)
        {
            var row = rows[index];
            (string Name, string Value)[] fields =
            [
                ("sender", row.Sender), ("address", row.Address), ("subject", row.Subject),
                ("preview", row.Preview), ("body", row.Body)
            ];
            if (!terms.All(term => fields.Any(f => f.Value.Contains(term, StringComparison.OrdinalIgnoreCase))))
                continue;
            var matched = fields.Where(f => terms.Any(term => f.Value.Contains(term, StringComparison.OrdinalIgnoreCase)))
                .Select(f => f.Name).ToArray();
            hits.Add((new EmailSearchHit(row.Id, matched.Length, row.Preview, matched), index));
        }
        var ranked = hits.OrderByDescending(h => h.Hit.Score).ThenBy(h => h.Order)
            .Take(Math.Max(0, request.MaximumResults)).Select(h => h.Hit).ToArray();
        return ValueTask.FromResult(new EmailSearchResult(ranked, "Preview search", rows.Length, true));
    }
}

/// <summary>
/// The search service of the real mailbox view. Its search runs in the retained-mail search
/// window that the view opens, so this service only launches it and answers no query itself.
/// </summary>
internal sealed class RetainedSearchLauncherOnly : IEmailIntelligenceSearch
{
    public EmailSearchCapabilities Capabilities { get; } = new(false, false, false, false, false);

    public ValueTask<EmailSearchResult> SearchAsync(EmailSearchRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(new EmailSearchResult([], "Retained mail search", 0, false));
    }
}
