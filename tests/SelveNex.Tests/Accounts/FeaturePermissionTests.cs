/*
 * Runs once per feature with the scope that feature must carry: it signs an account in, builds
 * that feature's shared session over a transport and a protected refresh-token store set to the
 * same feature choice, and keeps the token in "<feature>-refresh-v1.protected" in a temporary
 * folder. The test authorizes, checks the access scope, checks that the file is readable only
 * under its own choice, then clears it and checks that only the feature's access is gone.
 */
using System.Security.Cryptography;
using SelveNex.Accounts;

namespace SelveNex.Tests.Accounts;

/// <summary>Capture, rules and responder permissions, built as MailCompositionRoot.CreateReal builds them.</summary>
public sealed class FeaturePermissionTests
{
    [Theory]
    [InlineData("capture", "mail/archive.ingest")]
    [InlineData("rules", "mail/rules.author")]
    [InlineData("responders", "mail/responders.generate")]
    public async Task PermissionIsAuthorizedUsedAndClearedInItsOwnFile(string feature, string scope)
    {
        using var temp = new TempFolder();
        var (account, email, password) = await MailAccountSessionTests.SignedInAsync(temp);
        await using var _1 = account;
        var subject = account.Profile!.Subject;
        var file = temp[feature + "-refresh-v1.protected"];
        IAsyncDisposable session;
        Func<Task> authorize, clear;
        Func<Task<string?>> access;
        // Each case fills the same three delegates, so the steps below run unchanged for every
        // feature; the default branch serves "responders".
        switch (feature)
        {
            case "capture":
                var capture = new SharedMailCaptureSession(account, new MailOAuthTransport(captureChoice: true),
                    new ProtectedMailRefreshTokenStore(file, captureChoice: true));
                (session, authorize, clear) = (capture, () => capture.AuthorizeAsync(email, password, subject, default), () => capture.ClearAsync(default));
                access = async () => (await capture.GetAccessAsync(subject, default))?.Scope;
                break;
            case "rules":
                var rules = new SharedMailRulesSession(account, new MailOAuthTransport(rulesChoice: true),
                    new ProtectedMailRefreshTokenStore(file, rulesChoice: true));
                (session, authorize, clear) = (rules, () => rules.AuthorizeAsync(email, password, subject, default), () => rules.ClearAsync(default));
                access = async () => (await rules.GetAccessAsync(subject, default))?.Scope;
                break;
            default:
                var responders = new SharedMailResponderSession(account, new MailOAuthTransport(responderChoice: true),
                    new ProtectedMailRefreshTokenStore(file, responderChoice: true));
                (session, authorize, clear) = (responders, () => responders.AuthorizeAsync(email, password, subject, default), () => responders.ClearAsync(default));
                access = async () => (await responders.GetAccessAsync(subject, default))?.Scope;
                break;
        }
        // Declared after the account, so `await using` disposes the session before the account.
        await using var _2 = session;

        await authorize();
        Assert.Equal(scope, await access());
        // The permission's token file is its own: the main sign-in's store cannot read it.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => new ProtectedMailRefreshTokenStore(file).ReadAsync(default));
        // Authorizing the feature leaves the account's own read access working.
        Assert.NotNull(await account.GetReadAccessAsync(subject, default));

        await clear();
        // Clearing deletes the feature's token file and removes its access, while the account's
        // profile keeps the same subject.
        Assert.False(File.Exists(file));
        Assert.Null(await access());
        Assert.Equal(subject, account.Profile?.Subject);
    }
}
