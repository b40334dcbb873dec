namespace SelveNex.LocalStore;

/// <summary>
/// One document handed to the search index: Key names the saved message, Fields hold its
/// searchable text by field name, and RequiresScan marks a document whose text is incomplete, so
/// every search returns it as a candidate.
/// </summary>
internal sealed record LocalIndexDocument(string Key, IReadOnlyList<LocalIndexField> Fields, bool RequiresScan);

/// <summary>One named searchable value, such as "Subject" or "header:x-tag".</summary>
internal sealed record LocalIndexField(string Name, string Value);

/// <summary>
/// One search term; Fields limits it to those field names, and null lets it match in any field.
/// </summary>
internal sealed record LocalIndexTerm(string Text, IReadOnlyList<string>? Fields);

/// <summary>The stored search settings of one mailbox: index mode and whether attachment text is indexed.</summary>
internal sealed record MailboxSearchIndexSettings(LocalSearchIndexMode Mode, bool AttachmentContents);
