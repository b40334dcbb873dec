using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using SelveNex.Accounts;

namespace SelveNex.Tests.Accounts;

/// <summary>
/// Plays the user's browser against the sign-in stand-in: loads the authorize page, fills in its
/// form and follows the redirect back to the program's loopback listener.
/// </summary>
internal sealed class StandInBrowser(string email, string password) : IMailAuthorizationBrowser
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

    public Task? Visit { get; private set; }

    public void Open(Uri authorizationUri) => Visit = FollowAsync(authorizationUri);

    private async Task FollowAsync(Uri authorize)
    {
        using var back = await Http.GetAsync(await SubmitAsync(authorize));
    }

    /// <summary>Fills in the page's form and returns where the service sends the browser.</summary>
    internal async Task<Uri> SubmitAsync(Uri authorize)
    {
        var page = await Http.GetStringAsync(authorize);
        var fields = Regex.Matches(page, "<input type=hidden name=\"([^\"]+)\" value=\"([^\"]*)\">")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        fields["email"] = email;
        fields["password"] = password;
        fields["name"] = "Test " + email[..8];
        using var reply = await Http.PostAsync(new Uri(authorize, "/oauth/authorize"), new FormUrlEncodedContent(fields));
        Assert.Equal(HttpStatusCode.Redirect, reply.StatusCode);
        return reply.Headers.Location!;
    }

    /// <summary>A new account at the stand-in, made through its create-account page.</summary>
    internal static async Task<(string Email, SecureString Password)> NewAccountAsync()
    {
        var email = Guid.NewGuid().ToString("N")[..12] + "@example.org";
        var password = "pw-" + Guid.NewGuid().ToString("N");
        var location = await new StandInBrowser(email, password).SubmitAsync(MailAuthorizationProtocol.Authorize(
            new Uri("http://127.0.0.1:9/callback"), MailAuthorizationProtocol.RandomSecret(), "s", createAccount: true));
        Assert.Contains("code=", location.Query);
        return (email, Secure(password));
    }

    internal static SecureString Secure(string value)
    {
        var secure = new SecureString();
        foreach (var c in value) secure.AppendChar(c);
        secure.MakeReadOnly();
        return secure;
    }
}

/// <summary>A folder under /tmp for one test's files, removed afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("selvenex-accounts-").FullName;
    public string this[string name] => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>A clock the test moves forward, so access can reach its renewal window.</summary>
internal sealed class ShiftedClock : TimeProvider
{
    public TimeSpan Offset { get; set; }
    public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
}
