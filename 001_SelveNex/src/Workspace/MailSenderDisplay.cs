/*
 * Reduces a raw sender value to a display name, falling back to the trimmed address when the
 * sender is blank. Address-like text is parsed with MimeKit and reduced to mailbox names; quoted
 * or encoded-word names are decoded.
 */
using MimeKit;

namespace SelveNex.Workspace;

internal static class MailSenderDisplay {
  internal static string Name(string sender, string address) {
    string text = sender.Trim();
    if (text.Length == 0)
      return address.Trim();

    if (text.IndexOfAny(['<', '>', '@']) >= 0) {
      if (MailboxAddress.TryParse(text, out MailboxAddress? mailbox))
        return Name(mailbox);
      if (InternetAddressList.TryParse(text, out InternetAddressList? mailboxes)) {
        string[] names = mailboxes.Mailboxes
          .Select(Name).Where(name => name.Length > 0).ToArray();
        if (names.Length > 0)
          return string.Join(", ", names);
      }
      if (text.IndexOfAny(['<', '>']) >= 0 && !string.IsNullOrWhiteSpace(address))
        return address.Trim();
    }

    // Appending a placeholder angle address lets MimeKit parse a bare quoted or =?-encoded name as
    // a mailbox and decode it.
    if ((text.StartsWith('"') || text.Contains("=?", StringComparison.Ordinal)) &&
        MailboxAddress.TryParse(text + " <display@invalid>", out MailboxAddress? displayName) &&
        !string.IsNullOrWhiteSpace(displayName.Name))
      text = displayName.Name.Trim();
    return text.Length > 0 ? text : address.Trim();
  }

  private static string Name(MailboxAddress mailbox) =>
    string.IsNullOrWhiteSpace(mailbox.Name) ? mailbox.Address : mailbox.Name.Trim();
}
