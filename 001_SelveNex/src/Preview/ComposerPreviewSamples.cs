/*
 * Fixed sample data for the composer preview: texts, a seed builder keyed by scenario,
 * attachments, a generated letter, and sender identities and signatures. CreateSeed combines the
 * rest. FreshBlank gets an empty draft, and every other scenario gets the full sample. The
 * identity and signature ids written into the seed match entries in Identities and Signatures, so
 * those must change together.
 */
using Ixberex.Documents;
using Ixberex.Editor.Email.Composer;
using SelveNex.Composition;

namespace SelveNex.Preview;

internal static class ComposerPreviewSamples
{
    /// <summary>
    /// Reused as the draft subject and as the level-1 heading of the generated document.
    /// </summary>
    public const string Subject = "A more beautiful way to communicate";

    public const string PlainTextBody =
        """
        Hello Elena and Daniel,

        Communication software should make a thoughtful message feel worth writing—not make the writer fight the interface.

        SelveNex begins with that belief. The canvas stays quiet, the details remain close when they matter, and the message itself receives the visual attention.

        This preview is our first look at a calmer, more beautiful way to communicate. I would love your thoughts.

        Cyvovel
        Ixberex
        """;

    /// <summary>
    /// HTML twin of PlainTextBody; the empty line before the closing delimiter makes the value end
    /// with a line break.
    /// </summary>
    public const string HtmlBody =
        """
        <!DOCTYPE html>
        <html>
        <head>
          <meta charset="utf-8">
          <style>body { font-family: "Segoe UI Variable Text", "Segoe UI", sans-serif; font-size: 16px; line-height: 1.6; }</style>
        </head>
        <body><p>Hello Elena and Daniel,</p><p>Communication software should make a thoughtful message feel worth writing—not make the writer fight the interface.</p><p>SelveNex begins with that belief. The canvas stays quiet, the details remain close when they matter, and the message itself receives the visual attention.</p><p>This preview is our first look at a calmer, more beautiful way to communicate. I would love your thoughts.</p><p>Cyvovel<br>Ixberex</p></body>
        </html>

        """;

    /// <summary>
    /// Same head and style block as HtmlBody, so a blank draft opens with the same font and spacing
    /// as the sample.
    /// </summary>
    public const string EmptyHtmlDocument =
        """
        <!DOCTYPE html>
        <html>
        <head>
          <meta charset="utf-8">
          <style>body { font-family: "Segoe UI Variable Text", "Segoe UI", sans-serif; font-size: 16px; line-height: 1.6; }</style>
        </head>
        <body></body>
        </html>

        """;

    /// <summary>
    /// Builds a fresh seed on each call; InvalidRecipient differs from the full sample only in its
    /// first recipient.
    /// </summary>
    public static EmailDraftSeed CreateSeed(ComposerPreviewScenario scenario)
    {
        // Blank draft: no draft id, sender or recipients, and empty subject and plain text, yet
        // the HTML is still a complete empty document rather than an empty string.
        if (scenario == ComposerPreviewScenario.FreshBlank)
        {
            return new EmailDraftSeed(
                draftId: null,
                senderIdentityId: null,
                recipients: null,
                subject: "",
                htmlBody: EmptyHtmlDocument,
                plainTextBody: "");
        }

        // Both tokens are created raw in the To field; for InvalidRecipient the first one carries
        // a truncated address with no domain or closing bracket.
        List<EmailRecipientToken> recipients =
        [
            EmailRecipientToken.CreateRaw(
                EmailRecipientField.To,
                scenario == ComposerPreviewScenario.InvalidRecipient
                    ? "Elena <elena@"
                    : "Elena Markou <elena@northstar.example>"),
            EmailRecipientToken.CreateRaw(
                EmailRecipientField.To,
                "Daniel Reed <daniel@studio.example>")
        ];

        // Asks for PDF output of the graph built by CreateGeneratedDocument, under the name given
        // here.
        EmailDraftDocumentPart generatedDocument = new(
            EmailDraftDocumentOutputFormat.Pdf,
            "SelveNex-Letter",
            CreateGeneratedDocument());

        // These ids point at the default entries of Identities and Signatures.
        return new EmailDraftSeed(
            draftId: null,
            senderIdentityId: "identity.ixberex",
            recipients: recipients,
            subject: Subject,
            htmlBody: HtmlBody,
            plainTextBody: PlainTextBody,
            attachments: CreateAttachments(),
            signatureId: "signature.ixberex",
            importance: EmailDraftImportance.Normal,
            sensitivity: EmailDraftSensitivity.Normal,
            documentPart: generatedDocument);
    }

    /// <summary>
    /// New array on each call: two ordinary attachments and one inline PNG, which alone carries a
    /// content id for HTML to reference.
    /// </summary>
    public static IReadOnlyList<EmailDraftAttachment> CreateAttachments() => new[]
    {
        new EmailDraftAttachment(
            attachmentId: "attachment.vision",
            hostToken: "preview.vision",
            fileName: "SelveNex-Vision.pdf",
            contentType: "application/pdf",
            length: 2_516_582,
            isInline: false),

        new EmailDraftAttachment(
            attachmentId: "attachment.preview",
            hostToken: "preview.image",
            fileName: "Composer-Preview.png",
            contentType: "image/png",
            length: 1_887_437,
            isInline: true,
            contentId: "composer-preview@ixberex.example"),

        new EmailDraftAttachment(
            attachmentId: "attachment.notes",
            hostToken: "preview.notes",
            fileName: "Launch-Notes.docx",
            contentType: "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            length: 88_064,
            isInline: false)
    };

    /// <summary>
    /// Ordered block list: a level-1 heading repeating Subject, an intro paragraph, a level-2
    /// heading, three bullet items, and a closing paragraph mixing a plain run with an italic one.
    /// </summary>
    public static IxberexDocumentGraph CreateGeneratedDocument() => new(new[]
    {
        new IxberexDocumentBlock(
            IxberexDocumentBlockKind.Heading,
            new[] { new IxberexDocumentRun(Subject, strong: true) },
            headingLevel: 1),
        new IxberexDocumentBlock(
            IxberexDocumentBlockKind.Paragraph,
            new[]
            {
                new IxberexDocumentRun(
                    "SelveNex brings the email note and its formal document into one calm workspace. The note remains conversational; this document becomes the generated attachment.")
            }),
        new IxberexDocumentBlock(
            IxberexDocumentBlockKind.Heading,
            new[] { new IxberexDocumentRun("One draft, two clear parts", strong: true) },
            headingLevel: 2),
        new IxberexDocumentBlock(
            IxberexDocumentBlockKind.BulletedListItem,
            new[] { new IxberexDocumentRun("Write the recipient-facing email note above.") }),
        new IxberexDocumentBlock(
            IxberexDocumentBlockKind.BulletedListItem,
            new[] { new IxberexDocumentRun("Create the polished PDF or Word document below.") }),
        new IxberexDocumentBlock(
            IxberexDocumentBlockKind.BulletedListItem,
            new[] { new IxberexDocumentRun("Switch output formats without losing either surface.") }),
        new IxberexDocumentBlock(
            IxberexDocumentBlockKind.Paragraph,
            new[]
            {
                new IxberexDocumentRun("Thank you — "),
                new IxberexDocumentRun("Ευχαριστώ", italic: true)
            })
    });

    /// <summary>
    /// Created once and shared; the first entry is the default.
    /// </summary>
    public static IReadOnlyList<EmailComposerIdentity> Identities { get; } = new[]
    {
        new EmailComposerIdentity("identity.ixberex", "Cyvovel", "cyvovel@ixberex.example", isDefault: true),
        new EmailComposerIdentity("identity.personal", "Cyvovel — Personal", "cyvovel@personal.example")
    };

    /// <summary>
    /// Each signature has HTML and plain-text forms, the plain one using CRLF breaks; the first is
    /// the default.
    /// </summary>
    public static IReadOnlyList<EmailComposerSignature> Signatures { get; } = new[]
    {
        new EmailComposerSignature("signature.ixberex", "Ixberex", "<p><strong>Cyvovel</strong><br>Ixberex</p>",
            "Cyvovel\r\nIxberex",
            isDefault: true),
        new EmailComposerSignature("signature.simple", "Simple", "<p>Cyvovel</p>", "Cyvovel")
    };
}
