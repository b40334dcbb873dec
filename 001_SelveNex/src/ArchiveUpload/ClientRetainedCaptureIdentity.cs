using System.Text.Json;
using SelveNex.ArchiveRead;

namespace SelveNex.ArchiveUpload;

internal static partial class ClientRetainedCaptureIdentity
{
    /// <summary>
    /// The wire form is exactly what Canonical writes: a folder name of 1 to 512 characters
    /// without control characters and the local message id as 32 lowercase hex digits.
    /// </summary>
    internal static void ValidateWire(string sourceId)
    {
        try
        {
            using var document = JsonDocument.Parse(sourceId);
            var root = document.RootElement;
            ArchiveReadJson.Exact(root, "folder", "message");
            var folder = root.GetProperty("folder").GetString();
            var message = root.GetProperty("message").GetString();
            if (folder is null || folder.Length is < 1 or > 512 || folder.Any(char.IsControl) ||
                !Guid.TryParseExact(message, "N", out var id) || id == Guid.Empty ||
                Canonical(folder, id.ToString("N")) != sourceId)
                throw new ArchiveIngestionException("invalid_payload", false);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or ArchiveReadException)
        {
            throw new ArchiveIngestionException("invalid_payload", false);
        }
    }
}
