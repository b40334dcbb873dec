using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;

namespace SelveNex.Intelligence;

/// The parent side of the document worker: starts this program again with Argument and the format,
/// writes the attachment bytes to its stdin and reads back the frame that Run writes.
internal static partial class SearchDocumentWorker
{
    private static readonly TimeSpan ChildTimeout = TimeSpan.FromSeconds(30);

    private static async Task<SearchAttachmentText> ExtractInChildAsync(string format, byte[] data, CancellationToken token)
    {
        using var process = new Process { StartInfo = ChildStart(format) };
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(ChildTimeout);
        try
        {
            process.Start();
            var reply = ReadReplyAsync(process.StandardOutput.BaseStream, limit.Token);
            try
            {
                await process.StandardInput.BaseStream.WriteAsync(data, limit.Token).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // The child closes its input early when it refuses the data; its exit code says why.
            }
            finally { process.StandardInput.Close(); }
            var text = await reply.ConfigureAwait(false);
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            if (process.ExitCode != 0 || text is null) return new(Array.Empty<string>(), 1);
            return new(text.Value.Text.Length == 0 ? Array.Empty<string>() : [text.Value.Text], text.Value.Complete ? 0 : 1);
        }
        catch (Exception ex) when (!token.IsCancellationRequested && ex is OperationCanceledException or IOException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A child that cannot start, times out or breaks the frame leaves the attachment unavailable.
            return new(Array.Empty<string>(), 1);
        }
        finally
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Reads the 4-byte little-endian length, the completeness byte and the UTF-8 text; a frame
    /// that is short or longer than MaxWireBytes gives null.
    /// </summary>
    private static async Task<(string Text, bool Complete)?> ReadReplyAsync(Stream output, CancellationToken token)
    {
        var header = new byte[5];
        if (!await ReadExactAsync(output, header, token).ConfigureAwait(false)) return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 0 or > MaxWireBytes || header[4] > 1) return null;
        var body = new byte[length];
        if (!await ReadExactAsync(output, body, token).ConfigureAwait(false)) return null;
        return (new UTF8Encoding(false, true).GetString(body), header[4] == 1);
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, token).ConfigureAwait(false);
            return true;
        }
        catch (EndOfStreamException) { return false; }
    }

    /// <summary>
    /// The program's own executable when this process is it (SelveNex.exe on Windows). Inside another
    /// .NET host (a test runner) the host runs the program's assembly under this process's runtime
    /// configuration and dependency files.
    /// </summary>
    private static ProcessStartInfo ChildStart(string format)
    {
        var assembly = typeof(SearchDocumentWorker).Assembly;
        var self = Environment.ProcessPath;
        ProcessStartInfo start;
        if (self is not null && string.Equals(Path.GetFileNameWithoutExtension(self),
            assembly.GetName().Name, StringComparison.OrdinalIgnoreCase))
            start = new ProcessStartInfo(self);
        else
        {
            start = new ProcessStartInfo(HostPath(self), ["exec"]);
            var deps = (AppContext.GetData("APP_CONTEXT_DEPS_FILES") as string)?.Split(';')[0];
            var config = deps is { Length: > 0 } && deps.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase)
                ? deps[..^".deps.json".Length] + ".runtimeconfig.json" : null;
            if (config is not null && File.Exists(config) && File.Exists(deps))
            {
                start.ArgumentList.Add("--runtimeconfig"); start.ArgumentList.Add(config);
                start.ArgumentList.Add("--depsfile"); start.ArgumentList.Add(deps!);
            }
            start.ArgumentList.Add(assembly.Location);
        }
        start.ArgumentList.Add(Argument);
        start.ArgumentList.Add(format);
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        return start;
    }

    private static string HostPath(string? self) =>
        self is not null && Path.GetFileNameWithoutExtension(self).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
            ? self
            : Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } host ? host : "dotnet";
}
