/*
 * Defines the fixed set of mailbox types offered during setup, each with an id, a name, a
 * description and a flag telling whether setup can use it. A display label appends the
 * availability text to the name.
 */
using System.Windows;
using System.Windows.Controls;
using SelveNex.Providers;
namespace SelveNex.Shell;
internal sealed record MailboxSetupProvider(string Id, string Name, string Description, bool IsSupported)
{
    /// <summary>
    /// Entries appear in declaration order; exactly one has IsSupported false, and its description
    /// states that no credentials are requested.
    /// </summary>
    internal static readonly IReadOnlyList<MailboxSetupProvider> All = [
        new("workmail", "Amazon WorkMail", "Connect your Amazon-hosted mailbox through secure IMAP. Even if Outlook describes this account as Exchange, choose Amazon WorkMail here.", true),
        new("microsoft365", "Microsoft 365 / Outlook.com", "Microsoft account sign-in is not available in this build. No credentials are requested or sent for this mailbox type.", false),
        new("exchange", "Exchange Server", "Enter your Exchange server’s HTTPS EWS address, username and password, including Amazon WorkMail Exchange endpoints. Configure SMTP below for sending.", true),
        new("gmail", "Gmail", "Connect with Google in your browser. SelveNex saves complete messages and attachments locally and preserves your Gmail labels. Your Google password stays with Google.", true),
        new("imap", "IMAP", "Connect your mail provider’s IMAP server over TLS. All folders and complete messages are saved locally; SMTP handles sending.", true),
        new("pop3", "POP3", "Get complete messages from your provider’s Inbox. Copies stay on the server. Read status and Archive, Sent, Junk and Deleted Items folders are managed on this PC; SMTP handles sending.", true),
    ];
    /// <summary>
    /// A supported entry named "IMAP" shows as "IMAP · Available".
    /// </summary>
    public string DisplayLabel => $"{Name}{(IsSupported ? " · Available" : " · Not available yet")}";
}
