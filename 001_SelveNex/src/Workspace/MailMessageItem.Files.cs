using SelveNex.Providers;
using SelveNex.Reading;

namespace SelveNex.Workspace;

internal sealed partial class MailMessageItem
{
    private ReceivedAttachments? _files;

    /// <summary>The verified attachments of the opened message, or null.</summary>
    public ReceivedAttachments? ReceivedFiles => _files;

    /// <summary>
    /// Replaces what the reader shows: presentation false is the placeholder, opening true the
    /// loading note; files are the opened message's verified attachments.
    /// </summary>
    public void SetReadingContent(string body, string recipients, int? attachmentCount,
        HtmlMailDocument? html, bool presentation, bool opening, ReceivedAttachments? files = null)
    {
        _files = files;
        SetReadingCore(body, recipients, attachmentCount, html, presentation, opening);
        OnPropertyChanged(nameof(ReceivedFiles));
    }
}
