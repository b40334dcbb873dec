using System.Diagnostics;

namespace SelveNex.Accounts;

/// <summary>Opens the sign-in page in the user's default browser (Windows shell).</summary>
internal sealed class SystemMailAuthorizationBrowser : IMailAuthorizationBrowser
{
    public void Open(Uri authorizationUri)
    {
        if (!authorizationUri.IsAbsoluteUri || authorizationUri.Scheme != Uri.UriSchemeHttps)
            throw new MailSignInException("The sign-in page address is not secure.");
        using var process = Process.Start(new ProcessStartInfo(authorizationUri.AbsoluteUri) { UseShellExecute = true });
    }
}
