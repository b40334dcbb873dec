/*
 * Describes whether a draft carries a generated document attachment, and derives the export
 * format, file name and content type from the chosen output format. Instances are immutable. With
 * builds a new part through the same constructor, so the base name is normalised again and the
 * format is checked again.
 */
using Ixberex.Documents;

namespace Ixberex.Editor.Email.Composer;

public sealed class EmailDraftDocumentPart
{
    public EmailDraftDocumentPart(
        EmailDraftDocumentOutputFormat outputFormat =
            EmailDraftDocumentOutputFormat.None,
        string attachmentBaseName = "Document",
        IxberexDocumentGraph? document = null)
    {
        // Values cast from integers outside the declared members are rejected here rather than
        // later in ExportFormat.
        if (!Enum.IsDefined(outputFormat))
        {
            throw new ArgumentOutOfRangeException(nameof(outputFormat));
        }

        OutputFormat = outputFormat;
        AttachmentBaseName =
            IxberexDocumentFileName.NormalizeBaseName(attachmentBaseName);
        // A null document becomes the shared empty graph, so Document is never null.
        Document = document ?? IxberexDocumentGraph.Empty;
    }

    public EmailDraftDocumentOutputFormat OutputFormat { get; }
    public string AttachmentBaseName { get; }
    public IxberexDocumentGraph Document { get; }
    public bool IsEnabled =>
        OutputFormat != EmailDraftDocumentOutputFormat.None;

    /// <summary>
    /// None, and any value without its own arm, maps to null, and that makes all three Generated
    /// properties below null too.
    /// </summary>
    public IxberexDocumentExportFormat? ExportFormat => OutputFormat switch
    {
        EmailDraftDocumentOutputFormat.Pdf =>
            IxberexDocumentExportFormat.Pdf,
        EmailDraftDocumentOutputFormat.WordOpenXml =>
            IxberexDocumentExportFormat.WordOpenXml,
        EmailDraftDocumentOutputFormat.Markdown =>
            IxberexDocumentExportFormat.Markdown,
        EmailDraftDocumentOutputFormat.Html =>
            IxberexDocumentExportFormat.Html,
        EmailDraftDocumentOutputFormat.PlainText =>
            IxberexDocumentExportFormat.PlainText,
        _ => null
    };

    public string? GeneratedFileExtension =>
        ExportFormat is { } format
            ? IxberexDocumentExportFormatMetadata.FileExtension(format)
            : null;

    /// <summary>
    /// The name is the normalised base name followed directly by the extension the metadata
    /// returns; no separator is added here.
    /// </summary>
    public string? GeneratedFileName
        => GeneratedFileExtension is { } extension
            ? AttachmentBaseName + extension
            : null;

    public string? GeneratedContentType =>
        ExportFormat is { } format
            ? IxberexDocumentExportFormatMetadata.ContentType(format)
            : null;

    /// <summary>
    /// A null argument means "keep the current value", so passing null cannot reset the document.
    /// Pass IxberexDocumentGraph.Empty to clear it.
    /// </summary>
    public EmailDraftDocumentPart With(
        EmailDraftDocumentOutputFormat? outputFormat = null,
        string? attachmentBaseName = null,
        IxberexDocumentGraph? document = null)
        => new(
            outputFormat ?? OutputFormat,
            attachmentBaseName ?? AttachmentBaseName,
            document ?? Document);

    /// <summary>
    /// Shared default: no output, the base name "Document" after normalisation, and the empty
    /// graph.
    /// </summary>
    public static EmailDraftDocumentPart Empty { get; } = new();
}
