/*
 * Turns a supported local file into a ready knowledge document on a thread-pool task. The
 * document's text is the extracted text joined with newlines, and its hash is the lowercase
 * SHA-256 hex of the file's bytes; any other extension throws a coded responder exception.
 */
namespace SelveNex.Responders;

using System.IO;

/// <summary>Reads supported local documents in memory.</summary>
internal static class ResponderDocumentReader
{
    /// <summary>
    /// The token only stops a task that has not yet started; extraction and hashing do not check
    /// it.
    /// </summary>
    internal static Task<KnowledgeDocument> ReadAsync(string path, CancellationToken token) =>
        Task.Run(() =>
        {
            // Lowercasing makes the match case-insensitive, so ".PDF" is accepted; a path without
            // an extension matches no case and throws.
            var extension = Path.GetExtension(path).ToLowerInvariant();
            return extension switch
            {
                ".txt" or ".md" or ".pdf" or ".odt" or ".fodt" or ".rtf" or ".docx" or ".xlsx" or ".pptx" or ".csv" or ".json" or ".xml" or ".html" or ".htm" or ".eml" or ".msg"
                    => new KnowledgeDocument(Guid.NewGuid(), Path.GetFileName(path),
                        string.Join("\n", ReferenceDocumentReader.Extract([path]).Select(document => document.Text)),
                        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))),
                        KnowledgeDocumentState.Ready),
                _ => throw new ResponderException("RESPONDER_UNSUPPORTED_KNOWLEDGE_DOCUMENT", "The file format is not supported as responder knowledge.")
            };
        }, token);

    /// <summary>
    /// Strict UTF-8: invalid bytes throw rather than being replaced, and a byte order mark
    /// overrides the encoding.
    /// </summary>
    private static string ReadText(byte[] bytes)
    {
        using var input = new MemoryStream(bytes, false);
        using var reader = new StreamReader(input, new System.Text.UTF8Encoding(false, true), true);
        return reader.ReadToEnd();
    }
}
