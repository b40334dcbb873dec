/*
 * Turns a block-and-run document model into an attachment. ExportAsync refuses empty documents and
 * then chooses by format: it builds a PDF with MigraDoc, builds a .docx with the Open XML SDK, or
 * passes Markdown, HTML and plain text to IxberexDocumentTextSerializer. Both rich builders walk
 * the blocks in order. Each maps headings to Heading1–Heading3, list items to bullet or numbered
 * lists indented by ListLevel, and runs to bold, italic, underlined or linked text. The PDF and
 * Word builders check cancellation per block and check their bytes before returning an
 * IxberexGeneratedDocument named by the request. The class keeps no state between calls.
 */
namespace Ixberex.Documents;

using MigraDoc = MigraDocCore;

public sealed class IxberexDocumentExportService : IIxberexDocumentExportService
{
    /// <summary>
    /// All work runs synchronously and the result is wrapped with ValueTask.FromResult. Argument,
    /// empty-document, cancellation and build failures are therefore thrown straight to the caller
    /// rather than stored in the returned ValueTask.
    /// </summary>
    public ValueTask<IxberexGeneratedDocument> ExportAsync(IxberexDocumentExportRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty document is refused before the format is looked at, so text formats are refused
        // too.
        if (request.Document.IsEmpty)
        {
            throw new InvalidOperationException("Write the document before generating an attachment.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // An enum value outside the five handled formats, such as a cast integer, falls to the
        // discard arm and throws.
        IxberexGeneratedDocument generated = request.Format switch
        {
            IxberexDocumentExportFormat.Pdf => ExportPdf(request, cancellationToken),
            IxberexDocumentExportFormat.WordOpenXml => ExportWord(request, cancellationToken),
            IxberexDocumentExportFormat.Markdown or
            IxberexDocumentExportFormat.Html or
            IxberexDocumentExportFormat.PlainText => ExportText(request, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(request))
        };
        return ValueTask.FromResult(generated);
    }

    /// <summary>
    /// Builds the MigraDoc object model, renders it and returns the bytes. The styles are set up
    /// first, because the paragraphs added later refer to them by name.
    /// </summary>
    private static IxberexGeneratedDocument ExportPdf(
        IxberexDocumentExportRequest request,
        CancellationToken cancellationToken)
    {
        MigraDoc.DocumentObjectModel.Document document = new();
        document.Info.Title = request.AttachmentBaseName;
        // The built-in Normal style is the base for body text: 11 pt Segoe UI with 8 pt after each
        // paragraph.
        MigraDoc.DocumentObjectModel.Style normal = document.Styles["Normal"]!;
        normal.Font.Name = "Segoe UI";
        normal.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(11);
        normal.ParagraphFormat.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromPoint(8);
        normal.ParagraphFormat.LineSpacingRule = MigraDoc.DocumentObjectModel.LineSpacingRule.Single;
        // The arguments are size, space before and space after, all in points: level 1 is 18/12/6,
        // level 2 is 15/10/5 and level 3 is 13/8/4.
        ConfigureHeading(document, "Heading1", 18, 12, 6);
        ConfigureHeading(document, "Heading2", 15, 10, 5);
        ConfigureHeading(document, "Heading3", 13, 8, 4);
        // A single section holds every paragraph, on a US Letter page with one-inch margins.
        MigraDoc.DocumentObjectModel.Section section = document.AddSection();
        section.PageSetup.PageFormat = MigraDoc.DocumentObjectModel.PageFormat.Letter;
        section.PageSetup.TopMargin = MigraDoc.DocumentObjectModel.Unit.FromInch(1);
        section.PageSetup.BottomMargin = MigraDoc.DocumentObjectModel.Unit.FromInch(1);
        section.PageSetup.LeftMargin = MigraDoc.DocumentObjectModel.Unit.FromInch(1);
        section.PageSetup.RightMargin = MigraDoc.DocumentObjectModel.Unit.FromInch(1);
        foreach (IxberexDocumentBlock block in request.Document.Blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each block, whatever its kind, becomes exactly one paragraph; body blocks keep the
            // Normal style.
            MigraDoc.DocumentObjectModel.Paragraph paragraph = section.AddParagraph();
            if (block.Kind == IxberexDocumentBlockKind.Heading)
            {
                // Levels 1 and 2 map directly; any other value, for example 0 or 4, falls to
                // Heading3.
                paragraph.Style = block.HeadingLevel switch
                {
                    1 => "Heading1",
                    2 => "Heading2",
                    _ => "Heading3"
                };
            }
            else if (block.Kind == IxberexDocumentBlockKind.BulletedListItem)
            {
                paragraph.Format.ListInfo.ListType = MigraDoc.DocumentObjectModel.ListType.BulletList1;
                // The indent grows 0.2 inch per nesting level from a 0.25 inch base: ListLevel 2
                // gives 0.25 + 0.4 = 0.65 inch.
                paragraph.Format.LeftIndent = MigraDoc.DocumentObjectModel.Unit.FromInch(0.25 + block.ListLevel * 0.2);
            }
            else if (block.Kind == IxberexDocumentBlockKind.NumberedListItem)
            {
                paragraph.Format.ListInfo.ListType = MigraDoc.DocumentObjectModel.ListType.NumberList1;
                paragraph.Format.LeftIndent = MigraDoc.DocumentObjectModel.Unit.FromInch(0.25 + block.ListLevel * 0.2);
            }
            foreach (IxberexDocumentRun run in block.Runs)
            {
                // A run whose link is null, empty or whitespace is added as plain text. Otherwise
                // its text goes inside a web hyperlink, so the formatting set below applies to the
                // linked text.
                MigraDoc.DocumentObjectModel.FormattedText formatted = string.IsNullOrWhiteSpace(run.Hyperlink)
                    ? paragraph.AddFormattedText(run.Text)
                    : paragraph
                        .AddHyperlink(run.Hyperlink, MigraDoc.DocumentObjectModel.HyperlinkType.Web)
                        .AddFormattedText(run.Text);
                formatted.Bold = run.Bold;
                formatted.Italic = run.Italic;
                // A run with a non-null Hyperlink is underlined and coloured dark blue even when
                // its own Underline flag is false.
                if (run.Underline || run.Hyperlink is not null)
                {
                    formatted.Underline = MigraDoc.DocumentObjectModel.Underline.Single;
                }
                if (run.Hyperlink is not null)
                {
                    formatted.Font.Color = MigraDoc.DocumentObjectModel.Colors.DarkBlue;
                }
            }
        }
        // Unicode, so text outside Windows-1252 (Greek, say) keeps its characters.
        MigraDoc.Rendering.PdfDocumentRenderer renderer = new(unicode: true) { Document = document };
        // Rendering lays the document out into the PDF object that PdfDocument exposes, so it has
        // to run before the save below.
        renderer.RenderDocument();
        using MemoryStream output = new();
        // closeStream: false leaves the memory stream's disposal to the using declaration.
        renderer.PdfDocument.Save(output, closeStream: false);
        byte[] bytes = output.ToArray();
        // PDF output starts with "%PDF". Output under 256 bytes, or output not starting with "%P",
        // is treated as a failed render.
        if (bytes.Length < 256 || bytes[0] != (byte)'%' || bytes[1] != (byte)'P')
        {
            throw new InvalidDataException("The generated PDF is invalid.");
        }
        return new IxberexGeneratedDocument(
            request.FileName,
            "application/pdf",
            bytes);
    }

    /// <summary>
    /// Sets up one bold Segoe UI heading style, with the font size and the spacing before and after
    /// given in points. KeepWithNext keeps the heading on the same page as the paragraph that
    /// follows it.
    /// </summary>
    private static void ConfigureHeading(
        MigraDoc.DocumentObjectModel.Document document,
        string styleName,
        double fontSize,
        double before,
        double after)
    {
        MigraDoc.DocumentObjectModel.Style style = document.Styles[styleName]!;
        style.Font.Name = "Segoe UI";
        style.Font.Size = MigraDoc.DocumentObjectModel.Unit.FromPoint(fontSize);
        style.Font.Bold = true;
        style.ParagraphFormat.SpaceBefore = MigraDoc.DocumentObjectModel.Unit.FromPoint(before);
        style.ParagraphFormat.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromPoint(after);
        style.ParagraphFormat.KeepWithNext = true;
    }

    /// <summary>
    /// Writes the .docx package into a memory stream in this order: styles and numbering parts, one
    /// paragraph per block, then page settings. The package is validated before the stream is read.
    /// </summary>
    private static IxberexGeneratedDocument ExportWord(
        IxberexDocumentExportRequest request,
        CancellationToken cancellationToken)
    {
        using MemoryStream stream = new();
        // With autoSave, disposal flushes every part into the stream, which is why the bytes are
        // read only after this using block has closed the package.
        using (DocumentFormat.OpenXml.Packaging.WordprocessingDocument document =
            DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(
                stream,
                DocumentFormat.OpenXml.WordprocessingDocumentType.Document,
                autoSave: true))
        {
            DocumentFormat.OpenXml.Packaging.MainDocumentPart main = document.AddMainDocumentPart();
            main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
            // The styles and the two list definitions live in their own parts; paragraphs refer to
            // them by style id and numbering id.
            AddWordStyles(main);
            AddWordNumbering(main);
            DocumentFormat.OpenXml.Wordprocessing.Body body = main.Document.AppendChild(
                new DocumentFormat.OpenXml.Wordprocessing.Body());
            foreach (IxberexDocumentBlock block in request.Document.Blocks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                body.Append(CreateWordParagraph(main, block));
            }
            // Section properties must be the body's last child. Sizes are in twentieths of a
            // point, 1440 to the inch: 12240 by 15840 is 8.5 by 11 inches, with one-inch margins
            // and half-inch header and footer distances.
            body.Append(new DocumentFormat.OpenXml.Wordprocessing.SectionProperties(
                new DocumentFormat.OpenXml.Wordprocessing.PageSize
                {
                    Width = 12240,
                    Height = 15840
                },
                new DocumentFormat.OpenXml.Wordprocessing.PageMargin
                {
                    Top = 1440,
                    Right = 1440,
                    Bottom = 1440,
                    Left = 1440,
                    Header = 720,
                    Footer = 720,
                    Gutter = 0
                }));
            // The document part is saved first, so the validator sees the finished body.
            main.Document.Save();
            // Validation runs against the Office 2021 schema while the package is still open. Only
            // the first ten error descriptions are kept, which limits the length of the exception
            // message.
            string[] errors = new DocumentFormat.OpenXml.Validation.OpenXmlValidator(
                    DocumentFormat.OpenXml.FileFormatVersions.Office2021)
                .Validate(document)
                .Take(10)
                .Select(error => error.Description)
                .ToArray();
            if (errors.Length > 0)
            {
                throw new InvalidDataException(
                    "The generated Word document failed validation: " +
                    string.Join(" | ", errors));
            }
        }
        byte[] bytes = stream.ToArray();
        // A .docx is a ZIP archive, whose bytes start with "PK". Output shorter than 512 bytes, or
        // output with any other start, is rejected.
        if (bytes.Length < 512 || bytes[0] != (byte)'P' || bytes[1] != (byte)'K')
        {
            throw new InvalidDataException("The generated Word document is invalid.");
        }
        return new IxberexGeneratedDocument(
            request.FileName,
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            bytes);
    }

    /// <summary>
    /// The serializer handles text formats entirely. Unlike PDF and Word, the content type comes
    /// from the request rather than being fixed here.
    /// </summary>
    private static IxberexGeneratedDocument ExportText(
        IxberexDocumentExportRequest request,
        CancellationToken cancellationToken)
    {
        byte[] bytes = IxberexDocumentTextSerializer.Serialize(
            request.Document,
            request.Format,
            request.AttachmentBaseName,
            cancellationToken);
        return new IxberexGeneratedDocument(request.FileName, request.ContentType, bytes);
    }

    /// <summary>
    /// Builds one Word paragraph in this order: spacing, then a heading style or list numbering,
    /// then one run per text run. Linked runs are wrapped in a hyperlink element.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Paragraph CreateWordParagraph(
        DocumentFormat.OpenXml.Packaging.MainDocumentPart main,
        IxberexDocumentBlock block)
    {
        DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph = new();
        DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties properties = new(
            new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines
            {
                After = block.Kind == IxberexDocumentBlockKind.Heading ? "120" : "160",
                Line = "360",
                LineRule = DocumentFormat.OpenXml.Wordprocessing.LineSpacingRuleValues.Auto
            });
        if (block.Kind == IxberexDocumentBlockKind.Heading)
        {
            properties.ParagraphStyleId = new DocumentFormat.OpenXml.Wordprocessing.ParagraphStyleId
            {
                // As in the PDF, a level outside 1 and 2 takes Heading3 (a level below 1 named no style).
                Val = "Heading" + (block.HeadingLevel is 1 or 2 ? block.HeadingLevel : 3)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            // KeepNext holds a heading on the page of the next paragraph, matching KeepWithNext in
            // the PDF heading styles.
            properties.KeepNext = new DocumentFormat.OpenXml.Wordprocessing.KeepNext();
        }
        else if (block.Kind is IxberexDocumentBlockKind.BulletedListItem or
                 IxberexDocumentBlockKind.NumberedListItem)
        {
            // ListLevel picks the level inside the list definition, where levels 0 to 8 are
            // defined. Numbering id 1 or 2 picks the bullet or decimal instance created in
            // AddWordNumbering, so all numbered items share one set of counters.
            properties.NumberingProperties = new DocumentFormat.OpenXml.Wordprocessing.NumberingProperties(
                new DocumentFormat.OpenXml.Wordprocessing.NumberingLevelReference
                {
                    Val = block.ListLevel
                },
                new DocumentFormat.OpenXml.Wordprocessing.NumberingId
                {
                    Val = block.Kind == IxberexDocumentBlockKind.BulletedListItem ? 1 : 2
                });
        }
        paragraph.Append(properties);
        foreach (IxberexDocumentRun run in block.Runs)
        {
            DocumentFormat.OpenXml.Wordprocessing.Run wordRun = CreateWordRun(run);
            if (run.Hyperlink is null)
            {
                paragraph.Append(wordRun);
            }
            else
            {
                // Each link run gets its own external relationship, and the hyperlink element
                // points to it by relationship id. A relative link keeps its target as written.
                DocumentFormat.OpenXml.Packaging.HyperlinkRelationship relationship = main
                    .AddHyperlinkRelationship(new Uri(run.Hyperlink, UriKind.RelativeOrAbsolute), isExternal: true);
                paragraph.Append(new DocumentFormat.OpenXml.Wordprocessing.Hyperlink(wordRun)
                {
                    Id = relationship.Id,
                    History = DocumentFormat.OpenXml.OnOffValue.FromBoolean(true)
                });
            }
        }
        return paragraph;
    }

    /// <summary>
    /// Builds one run in Segoe UI for all four script ranges at 11 pt. Properties are appended in
    /// schema order (fonts, bold, italic, colour, size, underline), which the validator in
    /// ExportWord checks.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Run CreateWordRun(IxberexDocumentRun run)
    {
        DocumentFormat.OpenXml.Wordprocessing.RunProperties properties = new(
            new DocumentFormat.OpenXml.Wordprocessing.RunFonts
            {
                Ascii = "Segoe UI",
                HighAnsi = "Segoe UI",
                EastAsia = "Segoe UI",
                ComplexScript = "Segoe UI"
            });
        if (run.Bold)
        {
            properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Bold(),
                new DocumentFormat.OpenXml.Wordprocessing.BoldComplexScript());
        }
        if (run.Italic)
        {
            properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Italic(),
                new DocumentFormat.OpenXml.Wordprocessing.ItalicComplexScript());
        }
        if (run.Hyperlink is not null)
        {
            // Linked text takes this RGB hex colour and, further down, a single underline whether
            // or not the run asks for one.
            properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "0563C1" });
        }
        // Font size is in half-points: 22 is 11 pt, set for both normal and complex-script text.
        properties.Append(
            new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "22" },
            new DocumentFormat.OpenXml.Wordprocessing.FontSizeComplexScript { Val = "22" });
        if (run.Underline || run.Hyperlink is not null)
        {
            properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Underline
            {
                Val = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.Single
            });
        }
        // Preserve keeps leading and trailing spaces. These matter when a sentence is split across
        // differently formatted runs, for example "Hello " followed by a bold "world".
        return new DocumentFormat.OpenXml.Wordprocessing.Run(
            properties,
            new DocumentFormat.OpenXml.Wordprocessing.Text(run.Text)
            {
                Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
            });
    }

    /// <summary>
    /// Defines the four paragraph styles that CreateWordParagraph refers to by id. Sizes are in
    /// half-points, so 36, 30 and 26 are 18, 15 and 13 pt. Space before is in twentieths of a
    /// point, so 240, 200 and 160 are 12, 10 and 8 pt, matching the PDF headings.
    /// </summary>
    private static void AddWordStyles(DocumentFormat.OpenXml.Packaging.MainDocumentPart main)
    {
        DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart stylesPart =
            main.AddNewPart<DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart>();
        stylesPart.Styles = new DocumentFormat.OpenXml.Wordprocessing.Styles(
            CreateWordStyle("Normal", "Normal", 22, false, 0),
            CreateWordStyle("Heading1", "Heading 1", 36, true, 240),
            CreateWordStyle("Heading2", "Heading 2", 30, true, 200),
            CreateWordStyle("Heading3", "Heading 3", 26, true, 160));
        stylesPart.Styles.Save();
    }

    /// <summary>
    /// Every style is a paragraph style based on Normal and followed by Normal. The bold flag marks
    /// a heading and also picks 6 pt instead of 8 pt space after.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Style CreateWordStyle(
        string id,
        string name,
        int halfPoints,
        bool bold,
        int before)
    {
        DocumentFormat.OpenXml.Wordprocessing.StyleRunProperties runProperties = new(
            new DocumentFormat.OpenXml.Wordprocessing.RunFonts
            {
                Ascii = "Segoe UI",
                HighAnsi = "Segoe UI",
                EastAsia = "Segoe UI",
                ComplexScript = "Segoe UI"
            });
        if (bold)
        {
            runProperties.Append(new DocumentFormat.OpenXml.Wordprocessing.Bold(),
                new DocumentFormat.OpenXml.Wordprocessing.BoldComplexScript());
        }
        runProperties.Append(
            new DocumentFormat.OpenXml.Wordprocessing.FontSize
            {
                Val = halfPoints.ToString(System.Globalization.CultureInfo.InvariantCulture)
            },
            new DocumentFormat.OpenXml.Wordprocessing.FontSizeComplexScript
            {
                Val = halfPoints.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        return new DocumentFormat.OpenXml.Wordprocessing.Style(
            new DocumentFormat.OpenXml.Wordprocessing.StyleName { Val = name },
            new DocumentFormat.OpenXml.Wordprocessing.BasedOn { Val = "Normal" },
            new DocumentFormat.OpenXml.Wordprocessing.NextParagraphStyle { Val = "Normal" },
            new DocumentFormat.OpenXml.Wordprocessing.StyleParagraphProperties(new
                DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines
                {
                    Before = before.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    After = bold ? "120" : "160",
                    Line = "360",
                    LineRule = DocumentFormat.OpenXml.Wordprocessing.LineSpacingRuleValues.Auto
                }),
            runProperties)
        {
            // Only Normal is flagged as the default paragraph style; for the others, null leaves
            // the attribute out.
            Type = DocumentFormat.OpenXml.Wordprocessing.StyleValues.Paragraph,
            StyleId = id,
            Default = id == "Normal"
                ? DocumentFormat.OpenXml.OnOffValue.FromBoolean(true)
                : null
        };
    }

    /// <summary>
    /// Creates abstract list definition 1 for bullets and 2 for decimals, each with nine levels,
    /// and one numbering instance with the same id pointing at each. The abstract definitions come
    /// before the instances, which is the order the numbering schema requires.
    /// </summary>
    private static void AddWordNumbering(DocumentFormat.OpenXml.Packaging.MainDocumentPart main)
    {
        DocumentFormat.OpenXml.Packaging.NumberingDefinitionsPart numberingPart =
            main.AddNewPart<DocumentFormat.OpenXml.Packaging.NumberingDefinitionsPart>();
        DocumentFormat.OpenXml.Wordprocessing.AbstractNum bullets = new()
        {
            AbstractNumberId = 1
        };
        DocumentFormat.OpenXml.Wordprocessing.AbstractNum numbers = new()
        {
            AbstractNumberId = 2
        };
        // Levels 0 through 8 are the nine levels a Word list definition allows.
        for (int level = 0; level <= 8; level++)
        {
            bullets.Append(CreateLevel(
                level,
                DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues.Bullet,
                "•"));
            // The level text "%1." on level 0 shows that level's counter followed by a period;
            // level 3 gets "%4.".
            numbers.Append(CreateLevel(
                level,
                DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues.Decimal,
                "%" + (level + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "."));
        }
        numberingPart.Numbering = new DocumentFormat.OpenXml.Wordprocessing.Numbering(
            bullets,
            numbers,
            new DocumentFormat.OpenXml.Wordprocessing.NumberingInstance(
                new DocumentFormat.OpenXml.Wordprocessing.AbstractNumId { Val = 1 })
            {
                NumberID = 1
            },
            new DocumentFormat.OpenXml.Wordprocessing.NumberingInstance(
                new DocumentFormat.OpenXml.Wordprocessing.AbstractNumId { Val = 2 })
            {
                NumberID = 2
            });
        numberingPart.Numbering.Save();
    }

    /// <summary>
    /// Each level starts at 1 and is left-justified, with a hanging indent of 360 twentieths of a
    /// point (0.25 inch). The left indent grows a quarter inch per level from half an inch: level 2
    /// gives 720 + 720 = 1440, which is one inch.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Level CreateLevel(
        int level,
        DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues format,
        string levelText)
    {
        int indent = 720 + level * 360;
        return new DocumentFormat.OpenXml.Wordprocessing.Level(
            new DocumentFormat.OpenXml.Wordprocessing.StartNumberingValue { Val = 1 },
            new DocumentFormat.OpenXml.Wordprocessing.NumberingFormat { Val = format },
            new DocumentFormat.OpenXml.Wordprocessing.LevelText { Val = levelText },
            new DocumentFormat.OpenXml.Wordprocessing.LevelJustification
            {
                Val = DocumentFormat.OpenXml.Wordprocessing.LevelJustificationValues.Left
            },
            new DocumentFormat.OpenXml.Wordprocessing.PreviousParagraphProperties(new
                DocumentFormat.OpenXml.Wordprocessing.Indentation
                {
                    Left = indent.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Hanging = "360"
                }))
        {
            LevelIndex = level
        };
    }
}
