/*
 * Maps each export format to a file extension and a content type, and builds a validated export
 * request whose file name and content type come from those mappings. The constructor checks the
 * document and format, then stores a normalized base name. FileName and ContentType are worked out
 * again on each read.
 */
namespace Ixberex.Documents;

/// <summary>Centralizes immutable filename suffixes and content types for export formats.</summary>
public static class IxberexDocumentExportFormatMetadata
{
    /// <summary>
    /// Any value outside the five listed cases, such as an integer cast to the enum, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string FileExtension(IxberexDocumentExportFormat format) => format switch
    {
        IxberexDocumentExportFormat.Pdf => ".pdf",
        IxberexDocumentExportFormat.WordOpenXml => ".docx",
        IxberexDocumentExportFormat.Markdown => ".md",
        IxberexDocumentExportFormat.Html => ".html",
        IxberexDocumentExportFormat.PlainText => ".txt",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    public static string ContentType(IxberexDocumentExportFormat format) => format switch
    {
        IxberexDocumentExportFormat.Pdf => "application/pdf",
        IxberexDocumentExportFormat.WordOpenXml => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        IxberexDocumentExportFormat.Markdown => "text/markdown",
        IxberexDocumentExportFormat.Html => "text/html",
        IxberexDocumentExportFormat.PlainText => "text/plain",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };
}

/// <summary>
/// Request to render a document model. The base attachment name is normalized and the format extension
/// is appended to form the file name.
/// </summary>
public sealed record IxberexDocumentExportRequest
{
    private readonly IxberexDocumentGraph _document;
    private readonly IxberexDocumentExportFormat _format;
    private readonly string _attachmentBaseName;

    public IxberexDocumentExportRequest(
        IxberexDocumentGraph document,
        IxberexDocumentExportFormat format,
        string attachmentBaseName)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        // An undefined format is rejected here, so it fails at construction rather than later when
        // FileName or ContentType is read.
        if (!Enum.IsDefined(format))
            throw new ArgumentOutOfRangeException(nameof(format));

        _format = format;
        // The base name is normalized once and then stored, so every later read sees the same
        // value.
        _attachmentBaseName = IxberexDocumentFileName.NormalizeBaseName(attachmentBaseName);
    }

    public IxberexDocumentGraph Document => _document;
    public IxberexDocumentExportFormat Format => _format;
    public string AttachmentBaseName => _attachmentBaseName;
    /// <summary>
    /// For example, a normalized base of report with Pdf gives report.pdf.
    /// </summary>
    public string FileName => AttachmentBaseName + IxberexDocumentExportFormatMetadata.FileExtension(Format);
    public string ContentType => IxberexDocumentExportFormatMetadata.ContentType(Format);
}
