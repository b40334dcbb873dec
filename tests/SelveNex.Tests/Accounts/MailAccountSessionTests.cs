/*
 * Drives SharedMailAccountSession through password sign-in, browser sign-in over the loopback
 * redirect, resume from the saved refresh token, a resume that waits out a refused connection, and
 * sign-out. Session builds every session over the same token file name in the given TempFolder. A
 * second session built on that folder therefore resumes from what the first one saved.
 * SignedInAsync gives each test a fresh account that is already signed in. The resume tests
 * dispose the first session before building the second.
 */
using System.Net.Sockets;
using System.Security;
using SelveNex.Accounts;

namespace SelveNex.Tests.Accounts;

/// <summary>
/// The IxberexAI sign-in against the sign-in stand-in, with the sessions built as
/// MailCompositionRoot.CreateReal builds them (each token file under a test folder).
/// </summary>
public sealed class MailAccountSessionTests
{
    /// <summary>
    /// Null arguments fall back to a default transport and the system browser. The clock and retry
    /// interval are passed through as given, null included.
    /// </summary>
    internal static SharedMailAccountSession Session(TempFolder temp, IMailAuthorizationBrowser? browser = null,
        MailOAuthTransport? transport = null, TimeProvider? clock = null, TimeSpan? retry = null) =>
        new(transport ?? new MailOAuthTransport(), browser ?? new SystemMailAuthorizationBrowser(),
            new LoopbackMailAuthorizationFactory(), new ProtectedMailRefreshTokenStore(temp["refresh-v1.protected"]),
            clock, retry);

    /// <summary>
    /// The caller owns the returned session and must dispose it. The password comes back as a
    /// read-only SecureString so that capture sessions can authorize with it later.
    /// </summary>
    internal static async Task<(SharedMailAccountSession Session, string Email, SecureString Password)> SignedInAsync(TempFolder temp)
    {
        // Each call makes a new account with a random address, so no two tests share an account.
        var (email, password) = await StandInBrowser.NewAccountAsync();
        var session = Session(temp);
        await session.SignInWithPasswordAsync(email, password);
        return (session, email, password);
    }

    [Fact]
    public async Task PasswordSignInSetsTheProfileAndGrantsReadAccess()
    {
        using var temp = new TempFolder();
        var (session, email, _) = await SignedInAsync(temp);
        // The session comes out of a tuple deconstruction and cannot be declared with await using
        // there, so this discard variable ties its disposal to the end of the test.
        await using var _1 = session;
        Assert.Equal(email, session.Profile!.Email);
        var access = await session.GetReadAccessAsync(session.Profile.Subject, default);
        Assert.Equal("mail/archive.read mail/archive.keys", access!.Scope);
        // Read access belongs only to the signed-in subject. Any other subject gets null, not an
        // exception.
        Assert.Null(await session.GetReadAccessAsync("someone-else", default));
    }

    [Fact]
    public async Task BrowserSignInCreatesTheAccountThroughTheLoopbackRedirect()
    {
        using var temp = new TempFolder();
        var email = Guid.NewGuid().ToString("N")[..12] + "@example.org";
        var browser = new StandInBrowser(email, "pw-" + Guid.NewGuid().ToString("N"));
        await using var session = Session(temp, browser);
        // The 30 s limit bounds the wait for the redirect, so a redirect that never arrives fails
        // the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await session.SignInAsync(createAccount: true, timeout.Token);
        // Visit is set when the session calls Open. Awaiting it surfaces any failure in the form
        // submission.
        await browser.Visit!;
        Assert.Equal(email, session.Profile!.Email);
        // The display name comes from the "name" field the browser submits: "Test " followed by
        // the first eight characters of the email.
        Assert.StartsWith("Test ", session.Profile.DisplayName);
        Assert.NotNull(await session.GetReadAccessAsync(session.Profile.Subject, default));
    }

    [Fact]
    public async Task ResumeAfterRestartRenewsReadAccessForTheArchiveReader()
    {
        using var temp = new TempFolder();
        var (first, _, _) = await SignedInAsync(temp);
        var subject = first.Profile!.Subject;
        // The first session is disposed first, so the resumed session can only rely on the token
        // file.
        await first.DisposeAsync();

        // The offset starts at zero, so the access fetched right after resume is not yet due for
        // renewal.
        var clock = new ShiftedClock();
        await using var resumed = Session(temp, clock: clock);
        await resumed.ResumeAsync();
        Assert.Equal(subject, resumed.Profile!.Subject);
        var access = await resumed.GetReadAccessAsync(subject, default);
        // 260 s on, the 300 s access is inside its renewal window.
        clock.Offset = TimeSpan.FromSeconds(260);
        var reader = new RenewingSessionArchiveReadAuthorizationProvider(resumed, new Uri("https://mail-api.example/"));
        var renewed = await reader.GetAsync(subject, default);
        Assert.Equal("mail/archive.read", renewed!.Scope);
        // The token changes while the SessionId stays the same: renewal stays within the resumed
        // session.
        Assert.NotEqual(access!.Token, renewed.Token);
        Assert.Equal(access.SessionId, renewed.SessionId);
        Assert.Null(await reader.GetAsync("someone-else", default));
    }

    [Fact]
    public async Task StartupResumeWaitsWhileTheServiceIsUnreachable()
    {
        using var temp = new TempFolder();
        var (first, _, _) = await SignedInAsync(temp);
        var subject = first.Profile!.Subject;
        await first.DisposeAsync();

        var connects = 0;
        var handler = new SocketsHttpHandler
        {
            // The first connection is refused, as if the service were down.
            ConnectCallback = async (context, token) =>
            {
                // Only the first connect attempt is refused. Interlocked keeps the count right if
                // the handler runs attempts concurrently.
                if (Interlocked.Increment(ref connects) == 1) throw new SocketException((int)SocketError.ConnectionRefused);
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                await socket.ConnectAsync(context.DnsEndPoint, token);
                return new NetworkStream(socket, ownsSocket: true);
            },
        };
        // The 100 ms retry interval keeps the wait after the refused connection short.
        await using var session = Session(temp, transport: new MailOAuthTransport(handler: handler),
            retry: TimeSpan.FromMilliseconds(100));
        await session.ResumeSavedAsync();
        Assert.Equal(subject, session.Profile!.Subject);
        // The check uses at least two rather than exactly two, because later connections may also
        // pass through the callback.
        Assert.True(connects >= 2);
        Assert.False(session.IsStartupResumePending);
    }

    [Fact]
    public async Task SignOutClearsTheSavedTokenAndRevokesIt()
    {
        using var temp = new TempFolder();
        var (session, _, _) = await SignedInAsync(temp);
        await using var _1 = session;
        // A second store over the same file reads back what the session saved.
        var store = new ProtectedMailRefreshTokenStore(temp["refresh-v1.protected"]);
        var saved = await store.ReadAsync(default);
        Assert.Equal(session.Profile!.Subject, saved!.Subject);

        await session.SignOutAsync();
        Assert.Null(session.Profile);
        Assert.Null(await store.ReadAsync(default));
        using var transport = new MailOAuthTransport();
        // Refreshing with the saved token now throws, which shows sign-out revoked it with the
        // service and did not just delete it locally.
        await Assert.ThrowsAsync<MailSignInException>(() => transport.RefreshAsync(saved.RefreshToken, default));
    }
}
