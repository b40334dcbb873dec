/*
 * Accepts only absolute http or https addresses that have a host and no user info, and opens them
 * with the system's default handler.
 */
using System.Diagnostics;

namespace SelveNex.Reading;

internal static class MailReaderLinks
{
    internal static bool TryGetWebAddress(string? value, out Uri address)
    {
        bool accepted = Uri.TryCreate(value, UriKind.Absolute, out var parsed)
                        && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)
                        && parsed.Host.Length != 0
                        && parsed.UserInfo.Length == 0;
        if (accepted)
        {
            address = parsed!;
            return true;
        }

        // On failure the out value is null despite its non-nullable type, so callers must check
        // the result first.
        address = null!;
        return false;
    }

    /// <summary>
    /// Invalid addresses and the three listed launch failures return false; any other exception
    /// propagates. The returned Process, if any, is disposed right away.
    /// </summary>
    internal static bool TryOpen(string? value)
    {
        if (!TryGetWebAddress(value, out var address)) return false;
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                  or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }
}
