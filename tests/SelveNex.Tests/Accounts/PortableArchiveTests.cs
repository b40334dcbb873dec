/*
 * Tests PortableArchiveService with key access taken from a signed-in account session. KeyAccess
 * passes on the session's access only when it carries both the read and keys scopes and the
 * profile still has the same subject. Archive builds one service per device folder. A service
 * rebuilt on the same folder sees what the previous one saved. The tests cover creating and
 * reopening on one device, unlocking elsewhere through the service or the exported recovery key,
 * and refusing a different account.
 */
using System.Security.Cryptography;
using SelveNex.Accounts;
using SelveNex.Archives;

namespace SelveNex.Tests.Accounts;

/// <summary>
/// The portable archive with its key made and recovered by the key recovery stand-in, reached with
/// the signed-in account's access as MailCompositionRoot.CreateReal hands it over.
/// </summary>
public sealed class PortableArchiveTests
{
    /// <summary>
    /// Message bytes that are sealed under a label; Unprotect only succeeds with the same label.
    /// </summary>
    private static readonly byte[] Mail = "Subject: hello"u8.ToArray();

    /// <summary>The composition root's key-access callback.</summary>
    private static Func<CancellationToken, Task<ArchiveKeyAccess>> KeyAccess(SharedMailAccountSession account) => async token =>
    {
        // A signed-out account yields null, which the archive takes as no key access.
        if (account.Profile is not { } profile) return null!;
        var access = await account.GetReadAccessAsync(profile.Subject, token);
        // Missing access gets exactly one resume followed by one more fetch. If it is still
        // missing, the callback falls through to null.
        if (access is null)
        {
            await account.ResumeAsync(token);
            access = await account.GetReadAccessAsync(profile.Subject, token);
        }
        // The scope must equal the full two-scope string, so renewed read-only access would be
        // refused. The subject is checked again because the resume may have changed the profile.
        return access is { Scope: "mail/archive.read mail/archive.keys" } && account.Profile?.Subject == profile.Subject
            ? new ArchiveKeyAccess(access.Subject, access.Token, access.ExpiresAt, access.Revoked)
            : null!;
    };

    /// <summary>
    /// device is a folder path that holds that device's archive state.
    /// </summary>
    private static PortableArchiveService Archive(SharedMailAccountSession account, string device) =>
        new(new ArchiveKeyRecoveryTransport(), KeyAccess(account), device);

    [Fact]
    public async Task CreateProtectsLocalDataAndOpensAgainAtTheNextStart()
    {
        using var temp = new TempFolder();
        var (account, _, _) = await MailAccountSessionTests.SignedInAsync(temp);
        await using var _1 = account;
        // The block disposes this service before a second one opens the same device folder.
        await using (var archive = Archive(account, temp["device"]))
        {
            await archive.CreateAsync(temp["archive"]);
            Assert.True(archive.State.IsReady);
            Assert.Equal(account.Profile!.Subject, archive.State.OwnerSubject);
            var sealedMail = archive.Protection!.Protect(Mail, "message/1");
            Assert.Equal(Mail, archive.Protection.Unprotect(sealedMail, "message/1"));
            // Opening with a different label throws, so each sealed blob only opens under the
            // label it was sealed with.
            Assert.ThrowsAny<CryptographicException>(() => archive.Protection.Unprotect(sealedMail, "message/2"));
            // The sealed bytes are kept on disk so that the next instance must decrypt them with
            // the key it reopens.
            File.WriteAllBytes(temp["sealed"], sealedMail);
        }

        await using var next = Archive(account, temp["device"]);
        // No unlock call follows: the same device reopens the archive ready at start.
        await next.InitializeAsync();
        Assert.True(next.State.IsReady);
        Assert.Equal(Mail, next.Protection!.Unprotect(File.ReadAllBytes(temp["sealed"]), "message/1"));
    }

    [Fact]
    public async Task AnotherDeviceUnlocksThroughTheServiceOrTheRecoveryKey()
    {
        using var temp = new TempFolder();
        var (account, _, _) = await MailAccountSessionTests.SignedInAsync(temp);
        await using var _1 = account;
        await using var archive = Archive(account, temp["device"]);
        await archive.CreateAsync(temp["archive"]);
        var recovery = archive.ExportRecoveryKey();
        // The key has a fixed prefix, 32 hex characters and a 44-character Base64 part, which is
        // 32 bytes.
        Assert.Matches("^NMAR1\\.[0-9a-f]{32}\\.[A-Za-z0-9+/]{43}=$", recovery);

        // Selected on a second device, it opens locked at the next start and the service unlocks it.
        await using (var chooser = Archive(account, temp["device2"]))
            await chooser.SelectForNextLaunchAsync(temp["archive"]);
        await using var second = Archive(account, temp["device2"]);
        await second.InitializeAsync();
        Assert.Equal(temp["archive"], second.State.Root);
        // The second device knows the archive's root but starts locked until the service unlocks
        // it.
        Assert.False(second.State.IsReady);
        await second.UnlockAsync();
        Assert.True(second.State.IsReady);

        // A third device uses the recovery key; a key that isn't it is refused.
        await using var third = Archive(account, temp["device3"]);
        // Opened directly on a new device, the archive is locked but CanUnlock is true.
        await third.OpenAsync(temp["archive"]);
        Assert.True(third.State.CanUnlock);
        // The first 39 characters (6 + 32 + 1, up to the second dot) are kept and the Base64 part
        // is swapped for another 32-byte value. The format still matches; only the secret is
        // wrong.
        var wrong = recovery[..39] + Convert.ToBase64String(new byte[32]);
        await Assert.ThrowsAsync<PortableArchiveException>(() => third.UnlockWithRecoveryKeyAsync(wrong));
        // A refused key leaves the archive locked, so the correct key still works afterwards.
        Assert.False(third.State.IsReady);
        await third.UnlockWithRecoveryKeyAsync(recovery);
        Assert.True(third.State.IsReady);
    }

    [Fact]
    public async Task AnotherAccountCannotUnlockTheArchive()
    {
        using var temp = new TempFolder();
        using var otherTemp = new TempFolder();
        var (owner, _, _) = await MailAccountSessionTests.SignedInAsync(temp);
        await using var _1 = owner;
        await using (var archive = Archive(owner, temp["device"]))
            await archive.CreateAsync(temp["archive"]);

        // The other account gets its own TempFolder, so its saved tokens stay apart from the
        // owner's.
        var (other, _, _) = await MailAccountSessionTests.SignedInAsync(otherTemp);
        await using var _2 = other;
        await using var foreign = Archive(other, otherTemp["device"]);
        await foreign.OpenAsync(temp["archive"]);
        await Assert.ThrowsAsync<PortableArchiveException>(() => foreign.UnlockAsync());
        Assert.False(foreign.State.IsReady);
        // Protection stays null while the archive is locked, so nothing can be sealed or opened.
        Assert.Null(foreign.Protection);
    }
}
