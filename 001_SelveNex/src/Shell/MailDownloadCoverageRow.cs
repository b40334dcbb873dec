using System.Globalization;

namespace SelveNex.Shell;

/// <summary>
/// One folder in a download coverage grid (columns are generated from these properties). A known
/// count whose folder headers were not all checked is shown with "+", since more mail may exist.
/// </summary>
internal sealed class MailDownloadCoverageRow(
    string folder, long knownMessages, long savedOriginals, long remainingMessages,
    bool headersComplete, string state, DateTimeOffset? membershipCheckedAt)
{
    public string Folder { get; } = folder;
    public string Known { get; } = knownMessages.ToString("N0", CultureInfo.CurrentCulture) + (headersComplete ? "" : "+");
    public long Saved { get; } = savedOriginals;
    public long Remaining { get; } = remainingMessages;
    public string State { get; } = state;
    public string Checked { get; } = membershipCheckedAt?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "Not checked";
}
