/*
 * Holds progress records for one folder in a mailbox retention run, and a classifier that turns
 * mail connection exceptions into stable string codes with short descriptions. Classify first
 * matches IMAP and sign-in exceptions by message text. It then walks the inner-exception chain for
 * a socket error, and finally falls back on the exception type. Describe maps a code to display
 * text; it also accepts some codes that Classify does not return.
 */
using System;
using System.IO;
using System.Net.Sockets;
using MailKit.Net.Imap;
using MailKit.Security;

namespace SelveNex.Providers;

/// <summary>One folder's place in a mailbox retention run: the pass that covers it, whether it was
/// adopted, and the running counts of discovered, retained and failed messages.</summary>
internal sealed record MailboxRetentionFolder(
    Guid RunId,
    int Index,
    string Folder,
    bool CanOpen,
    Guid PassId,
    Guid? PriorPassId,
    bool Adopted,
    string State,
    long Discovered = 0L,
    long Retained = 0L,
    long Failed = 0L,
    bool SourceChanged = false);

/// <summary>The mailbox retention job together with the folder and the folder pass being worked on.</summary>
internal sealed record MailboxRetentionProgress(
    MailboxRetention Job,
    MailboxRetentionFolder Current,
    FolderRetention CurrentPass);

/// <summary>Sorts mail connection errors into stable codes and gives each code a short description.</summary>
internal static class MailConnectionFailure
{
    /// <summary>
    /// True only when both hold, case-insensitively: the error is an IMAP protocol or command
    /// exception whose message mentions FETCH, and it also mentions "internal error" or
    /// "[SERVERBUG]". For example, "FETCH failed: [SERVERBUG]" gives true, while "FETCH failed"
    /// alone gives false.
    /// </summary>
    internal static bool IsSourceFetchFailure(Exception error)
    {
        bool isImapFailure = error is ImapProtocolException or ImapCommandException;
        return isImapFailure
            && error.Message.Contains("FETCH", StringComparison.OrdinalIgnoreCase)
            && (error.Message.Contains("internal error", StringComparison.OrdinalIgnoreCase)
                || error.Message.Contains("[SERVERBUG]", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so reordering them changes which code
    /// an ambiguous message gets.
    /// </summary>
    internal static string Classify(Exception error)
    {
        if (error is ImapCommandException or ImapProtocolException or AuthenticationException)
        {
            // Lowercased once so that every Contains check below, whose literals are all
            // lowercase, matches regardless of case.
            string message = error.Message.ToLowerInvariant();
            // Checked before the limit, throttling and busy phrases. A FETCH server-bug message
            // that also says "try again later" therefore still yields source_fetch_failed.
            if (IsSourceFetchFailure(error))
                return "source_fetch_failed";
            if (message.Contains("too many connections") || message.Contains("too many concurrent connections")
                || message.Contains("connection limit") || message.Contains("maximum number of connections"))
                return "server_connection_limit";
            if (message.Contains("too many requests") || message.Contains("rate limit") || message.Contains("throttl"))
                return "server_throttled";
            if (message.Contains("server busy") || message.Contains("try again later") || message.Contains("temporarily unavailable"))
                return "server_busy";
            // Reached only when no known phrase matched. Protocol errors are then split by the
            // client's disconnect and refusal wording.
            if (error is ImapProtocolException)
            {
                if (message.Contains("unexpectedly disconnected"))
                    return "server_disconnected";
                if (message.Contains("unexpectedly refused the connection"))
                    return "server_refused_greeting";
                return "imap_protocol_error";
            }
            // An unmatched command rejection lands here; only an AuthenticationException falls
            // through to authentication_failed.
            if (error is not AuthenticationException)
                return "imap_command_rejected";
            return "authentication_failed";
        }

        // Follows InnerException so that a socket error wrapped in another exception is still
        // found; the first SocketException in the chain decides the code. For example, an
        // IOException wrapping a TimedOut socket error gives network_timeout.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is SocketException socketError)
            {
                return socketError.SocketErrorCode switch
                {
                    SocketError.TimedOut => "network_timeout",
                    SocketError.ConnectionAborted or SocketError.ConnectionReset => "connection_reset",
                    SocketError.ConnectionRefused => "connection_refused",
                    SocketError.NoBufferSpaceAvailable => "local_socket_limit",
                    SocketError.HostNotFound or SocketError.TryAgain => "dns_failed",
                    _ => "network_failed",
                };
            }
        }

        if (error is ImapProtocolException)
            return "imap_protocol_error";
        // An I/O failure with no socket error anywhere in its chain.
        if (error is IOException)
            return "transport_io_failed";
        return "connection_failed";
    }

    /// <summary>
    /// Two timeout codes share one text. Any other string, null included, falls to the discard arm
    /// and gets the generic unclassified text.
    /// </summary>
    internal static string Describe(string code) => code switch
    {
        "server_connection_limit" => "server reported a connection limit",
        "authentication_failed" => "sign-in rejected",
        "server_throttled" => "server reported throttling",
        "imap_protocol_error" => "IMAP protocol failure",
        "server_busy" => "server reported temporary unavailability",
        "server_disconnected" => "server disconnected during IMAP",
        "source_fetch_failed" => "server could not supply message data",
        "server_refused_greeting" => "server refused the IMAP connection",
        "imap_command_rejected" => "IMAP command rejected (reason not classified)",
        "operation_timeout" or "network_timeout" => "operation timed out",
        "tls_failed" => "TLS handshake failed",
        "connection_reset" => "connection reset",
        "dns_failed" => "DNS lookup failed",
        "connection_refused" => "connection refused",
        "local_socket_limit" => "local socket resources exhausted",
        "network_failed" => "network connection failed",
        "transport_io_failed" => "transport I/O failed",
        "response_limit" => "response exceeded the client safety limit",
        _ => "connection failed (reason not classified)",
    };
}
