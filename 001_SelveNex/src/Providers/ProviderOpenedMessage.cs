namespace SelveNex.Providers;

using SelveNex.Reading;

/// <summary>
///     The reader-facing content of a successfully opened provider message.
/// </summary>
/// <param name="Subject">The message subject, or an empty string.</param>
/// <param name="Sender">The sender.</param>
/// <param name="Recipients">The visible recipients.</param>
/// <param name="Body">The reader-body text.</param>
/// <param name="AttachmentCount">The visible attachment count.</param>
/// <param name="FromCache">Whether the result came from accepted cache. It is otherwise live.</param>
/// <param name="Html">The presented-but-unapproved document, or <see langword="null" />.</param>
/// <param name="Files">The verified attachment set, or <see langword="null" />.</param>
internal sealed record ProviderOpenedMessage(string Subject, string Sender, string Recipients, string Body,
    int AttachmentCount, bool FromCache, HtmlMailDocument? Html = null, ReceivedAttachments? Files = null);
