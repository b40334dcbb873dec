/*
 * Pulls searchable text out of the attachments of a raw MIME message, or out of a single file.
 * FromMime parses the message under a 30-second linked timeout and decodes each attachment into a
 * size-capped buffer. It can record each attachment's SHA-256 hex hash, then passes the bytes to
 * FromFile. FromFile chooses a format from the extension or MIME type, decodes plain text itself
 * and sends other formats to SearchDocumentWorker. Most failures only raise the Unavailable count,
 * but cancellation by the caller still propagates.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MimeKit;

namespace SelveNex.Intelligence;

/// <summary>
/// Values holds the extracted text; Unavailable counts attachments or portions that were skipped,
/// failed or truncated.
/// </summary>
internal sealed record SearchAttachmentText(string[] Values, int Unavailable);

internal static class LocalAttachmentText
{
    /// <summary>
    /// MaxBytes caps one attachment's decoded size at 25 MiB; MaxChars caps plain text kept per
    /// file at 262,144 characters.
    /// </summary>
    internal const int MaxBytes = 25 * 1024 * 1024, MaxChars = 256 * 1024;
    private const int MaxParts = 128, MaxMessageChars = 1_048_576;

    internal static SearchAttachmentText FromMime(byte[] original, CancellationToken token,
        HashSet<string>? representedBlobs = null)
    {
        token.ThrowIfCancellationRequested();
        var callerToken = token;
        // The linked source cancels when the caller does or after 30 seconds. The caller's own
        // token is kept so the catch below can tell a timeout from a caller cancellation.
        using var cur = CancellationTokenSource.CreateLinkedTokenSource(callerToken); cur.CancelAfter(TimeSpan.FromSeconds(30));
        token = cur.Token;
        var values = new List<string>(); var unavailable = 0; var parts = 0; var messageChars = 0;
        try
        {
            using var stream = new MemoryStream(original, false);
            var options = new ParserOptions { MaxMimeDepth = 32 };
            using var message = MimeMessage.Load(options, stream, token);
            foreach (var attachment in message.Attachments)
            {
                token.ThrowIfCancellationRequested();
                // Limit the number of parts and the total characters taken from one message.
                if (++parts > MaxParts || messageChars >= MaxMessageChars)
                {
                    // The attachment that crosses a limit counts once, and the loop stops, so any
                    // later attachments are not counted.
                    unavailable++;
                    break;
                }
                // Non-leaf entities, parts without content and unrecognised formats are counted
                // and skipped before anything is decoded.
                if (attachment is not MimePart part || part.Content == null || Format(part.FileName, part.ContentType.MimeType) == null)
                {
                    unavailable++; continue;
                }
                using var decoded = new BoundedBuffer();
                try
                {
                    part.Content.DecodeTo(decoded, token);
                    var raw = decoded.ToArray();
                    try
                    {
                        // The hash is recorded before extraction, so it is added even when
                        // extraction yields no text.
                        representedBlobs?.Add(Convert.ToHexString(SHA256.HashData(raw)));
                        var extracted = FromFile(part.FileName ?? "", part.ContentType.MimeType, raw, token);
                        foreach (var value in extracted.Values)
                        {
                            // Example: with messageChars at 1,000,000 and a 60,000-character
                            // value, allowed is 48,576. The value is cut and counted, and the next
                            // attachment hits the limit check. A later value from the same file
                            // gets allowed 0: it is counted but not added.
                            var allowed = Math.Min(value.Length, MaxMessageChars - messageChars);
                            if (allowed < value.Length) unavailable++;
                            if (allowed > 0) values.Add(allowed == value.Length ? value : value[..allowed]);
                            messageChars += allowed;
                        }
                        unavailable += extracted.Unavailable;
                    }
                    finally { CryptographicOperations.ZeroMemory(raw); }
                }
                catch (Exception ex) when (ex is IOException or FormatException) { unavailable++; }
            }
        }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested) { unavailable++; }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException) { unavailable++; }
        // Surfaces a caller cancellation that arrived after the last check or was absorbed by the
        // handlers above.
        callerToken.ThrowIfCancellationRequested();
        return new SearchAttachmentText([.. values], unavailable);
    }

    internal static SearchAttachmentText FromFile(string fileName, string contentType, byte[] data, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var format = Format(fileName, contentType);
        // Unknown formats and data over MaxBytes give no text and one unavailable item.
        if (format == null || data.Length > MaxBytes) return new(Array.Empty<string>(), 1);
        // Plain text decodes in this process; the structured Office/PDF formats go to SearchDocumentWorker.
        if (format != "text") return SearchDocumentWorker.Extract(format, data, token);
        try
        {
            // The strict UTF-8 decoder throws on invalid bytes, which the catch below turns into
            // one unavailable item. BOM detection may switch the encoding.
            using var reader = new StreamReader(new MemoryStream(data, false), new UTF8Encoding(false, true), true);
            // One slot past MaxChars detects overflow. Example: a 300,000-byte file gets 262,145
            // slots; a full read keeps 262,144 characters and reports 1 unavailable.
            var chars = new char[Math.Min(data.Length + 1, MaxChars + 1)];
            var read = reader.ReadBlock(chars, 0, chars.Length);
            token.ThrowIfCancellationRequested();
            // Any NUL character rejects the whole file as non-text.
            if (chars.AsSpan(0, read).Contains('\0')) return new(Array.Empty<string>(), 1);
            return new(read == 0 ? Array.Empty<string>() : [new string(chars, 0, Math.Min(read, MaxChars))],
                read > MaxChars ? 1 : 0);
        }
        catch (DecoderFallbackException) { return new(Array.Empty<string>(), 1); }
    }

    private static string? Format(string? name, string mime)
    {
        // The extension wins over the MIME type: "report.PDF" sent as text/plain maps to "pdf".
        // Null means unsupported.
        var ext = Path.GetExtension(name ?? "").ToLowerInvariant();
        return ext switch
        {
            ".txt" or ".csv" => "text",
            ".docx" => "docx",
            ".xlsx" => "xlsx",
            ".pptx" => "pptx",
            ".pdf" => "pdf",
            _ => mime.ToLowerInvariant() switch
            {
                "text/plain" or "text/csv" => "text",
                "application/pdf" => "pdf",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => "docx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => "xlsx",
                "application/vnd.openxmlformats-officedocument.presentationml.presentation" => "pptx",
                _ => null
            }
        };
    }

    /// MIME extraction necessarily assembles base64-decoded attachment bytes in memory before the
    /// format workers see them. The buffer caps that intermediate at the maximum supported attachment
    /// size and erases its backing storage, so encoded parts cannot produce unbounded parser input
    /// merely by decoding.
    private sealed class BoundedBuffer : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The write is refused before any bytes are copied once the total would pass MaxBytes.
            if (Length + count > MaxBytes) throw new IOException("Attachment exceeds the local extraction limit.");
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (Length + buffer.Length > MaxBytes) throw new IOException("Attachment exceeds the local extraction limit.");
            base.Write(buffer);
        }

        protected override void Dispose(bool disposing)
        {
            // Clears the backing array on dispose. The ToArray copy in FromMime is cleared
            // separately.
            if (disposing && TryGetBuffer(out var segment)) CryptographicOperations.ZeroMemory(segment);
            base.Dispose(disposing);
        }
    }
}
