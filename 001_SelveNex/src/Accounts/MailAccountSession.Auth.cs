/*
 * Keeps a short-lived AI rule-assistance token tied to whichever Mail account is signed in, and
 * persists its refresh token in a store. All store reads, writes and token rotation run one at a
 * time under _gate. AuthorizeAsync and refreshes both end in AcceptAsync, which checks scope,
 * lifetime, token shape and profile subject before saving and publishing access. Owner change
 * events cancel the identity source, which drops issued access and aborts linked operations. On an
 * account switch, the previous owner's saved credential is also cleared and revoked in the
 * background.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using SelveNex.LocalStore;

namespace SelveNex.Accounts;

internal sealed class SharedMailRulesSession : IMailRulesAuthorizationSession, IMailRulesAccessSession
{
    private readonly IMailAccountSession _owner;
    private readonly IMailOAuthTransport _transport;
    private readonly IMailRefreshTokenStore _store;
    /// <summary>
    /// One holder at a time, so a refresh, authorization, clear or forget never interleaves with
    /// another on the same stored credential.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled only in DisposeAsync and linked into every operation, so disposal aborts any
    /// pending work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Its token becomes the Revoked token of the current access, so cancelling it tells holders
    /// that the access is gone.
    /// </summary>
    private CancellationTokenSource? _accessLifetime;
    /// <summary>
    /// Replaced (cancel, dispose, new) on each identity change or clear, so operations and access
    /// linked to the old instance stop, while later ones get a fresh source.
    /// </summary>
    private CancellationTokenSource _identity = new();
    private IAsyncDisposable? _lease;
    private MailRulesAccess? _access;
    /// <summary>
    /// Last subject seen, so OwnerChanged can tell a real account switch from a repeated event.
    /// </summary>
    private string? _observedOwner;
    private bool _disposed;

    internal SharedMailRulesSession(
        IMailAccountSession owner,
        IMailOAuthTransport transport,
        IMailRefreshTokenStore store)
    {
        _owner = owner;
        _transport = transport;
        _store = store;
        _observedOwner = owner.Profile?.Subject;
        // Unsubscribed in DisposeAsync.
        _owner.Changed += OwnerChanged;
    }

    /// <summary>
    /// A null profile or a subject that fails ValidSubject gives false, as does any call after
    /// disposal.
    /// </summary>
    private bool Owns(string expected) => !_disposed &&
    ProtectedMailRefreshTokenStore.ValidSubject(expected) &&
    _owner.Profile?.Subject == expected;

    /// <summary>
    /// Cancels before clearing, so code still holding the old access sees Revoked fire even though
    /// it keeps its reference.
    /// </summary>
    private void InvalidateAccess()
    {
        _accessLifetime?.Cancel();
        _accessLifetime?.Dispose();
        _accessLifetime = null;
        _access = null;
    }

    private void OwnerChanged(object? sender, EventArgs args)
    {
        var current = _owner.Profile?.Subject;
        if (_observedOwner == current || _disposed) return;
        if (current is null && _owner.IsIdentitySuspended)
        {
            // A suspended identity may come back as a same-account relogin.
            // Invalidate already-issued tokens, but keep the stored authority for the
            // same IxberexAI account until that relogin proves or changes identity.
            _identity.Cancel();
            _identity.Dispose();
            _identity = new();
            InvalidateAccess();
            // Returning before _observedOwner is updated means a later relogin with the same
            // subject compares equal and does nothing more. A different subject still reaches the
            // forget path below.
            return;
        }
        var previous = _observedOwner;
        _observedOwner = current;
        _identity.Cancel();
        _identity.Dispose();
        _identity = new();
        InvalidateAccess();
        // Fire-and-forget, and only when an owner was known before the switch.
        if (previous is not null)
            _ = ForgetPreviousOwnerAsync(previous);
    }

    /// <summary>
    /// Clears and revokes the saved credential only if it still belongs to the previous subject. A
    /// credential the new owner has already saved is left alone. Every failure, including
    /// cancellation on disposal, is swallowed because nothing awaits this task.
    /// </summary>
    private async Task ForgetPreviousOwnerAsync(string previous)
    {
        try
        {
            await _gate.WaitAsync(_lifetime.Token);
            try
            {
                _lease ??= await _store.AcquireLeaseAsync(_lifetime.Token);
                var saved = await _store.ReadAsync(_lifetime.Token);
                if (saved?.Subject != previous) return;
                await _store.ClearAsync(_lifetime.Token);
                await RevokeQuietly(saved.RefreshToken);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch { }
    }

    /// <summary>
    /// Links the caller's token with the lifetime and identity tokens, so disposal or an owner
    /// change aborts the operation; the caller disposes the source.
    /// </summary>
    private CancellationTokenSource Operation(CancellationToken token) =>
        CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token, _identity.Token);

    /// <summary>
    /// Clears and revokes any saved credential before signing in, so at most one refresh token is
    /// kept and a failed sign-in leaves none.
    /// </summary>
    public async Task AuthorizeAsync(
        string userId,
        SecureString password,
        string expectedSubject,
        CancellationToken token)
    {
        if (!Owns(expectedSubject))
            throw new MailSignInException(
                "Sign in to the same IxberexAI account before authorizing AI rule assistance.",
                false);
        using var secret = password.Copy();
        secret.MakeReadOnly();
        using var operation = Operation(token);
        await _gate.WaitAsync(operation.Token);
        try
        {
            _lease ??= await _store.AcquireLeaseAsync(operation.Token);
            var previous = await _store.ReadAsync(operation.Token);
            InvalidateAccess();
            await _store.ClearAsync(operation.Token);
            if (previous is not null) await RevokeQuietly(previous.RefreshToken);
            // RevokeQuietly runs on its own timeout, not the operation token, so cancellation is
            // checked again before the sign-in call.
            operation.Token.ThrowIfCancellationRequested();
            var tokens = await _transport.NativeSignInAsync(userId, secret, operation.Token);
            await AcceptAsync(tokens, expectedSubject, operation.Token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns as soon as the caller cancels, even while the core still waits on or holds the gate.
    /// The abandoned core task keeps running to completion.
    /// </summary>
    public async ValueTask<MailRulesAccess?> GetAccessAsync(
        string expectedSubject,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var renewal = GetAccessCoreAsync(expectedSubject, token);
        try
        {
            return await renewal.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // With NotOnCanceled and NotOnRanToCompletion, this runs only when the core faults.
            // Reading Exception marks that fault as observed.
            _ = renewal.ContinueWith(
                static completed => _ = completed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
            throw;
        }
    }

    /// <summary>
    /// Owns is checked before and again after the gate wait, because the owner can change while
    /// waiting.
    /// </summary>
    private async Task<MailRulesAccess?> GetAccessCoreAsync(
        string expectedSubject,
        CancellationToken token)
    {
        if (!Owns(expectedSubject)) return null;
        using var operation = Operation(token);
        await _gate.WaitAsync(operation.Token);
        try
        {
            if (!Owns(expectedSubject)) return null;
            // AcceptAsync already sets ExpiresAt 30 seconds short of the server lifetime. For
            // example, with ExpiresIn 300, ExpiresAt is issue time plus 270 seconds, and the cache
            // is reused until about 255 seconds after issue.
            if (_access is { } existing && existing.Subject == expectedSubject &&
                !existing.Revoked.IsCancellationRequested &&
                existing.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(15))
                return existing;

            _lease ??= await _store.AcquireLeaseAsync(operation.Token);
            var saved = await _store.ReadAsync(operation.Token);
            if (saved is null || saved.Subject != expectedSubject) return null;
            // Last point where the caller's cancellation applies; from here, rotation runs on its
            // own token.
            operation.Token.ThrowIfCancellationRequested();
            // Ignores caller cancellation between clearing the stored token and saving its
            // replacement. The rotation is still bounded to 20 seconds and still stops on disposal
            // or an owner change.
            using var rotation = Operation(CancellationToken.None);
            rotation.CancelAfter(TimeSpan.FromSeconds(20));
            InvalidateAccess();
            // Cleared before refreshing, so a failed refresh or a rejected result leaves no used
            // refresh token saved.
            await _store.ClearAsync(rotation.Token);
            var tokens = await _transport.RefreshAsync(saved.RefreshToken, rotation.Token);
            // When the server hands back the same refresh token, it is revoked and null returned.
            // The store was already cleared above, so nothing remains to refresh from.
            if (tokens.RefreshToken == saved.RefreshToken)
            {
                await RevokeQuietly(tokens.RefreshToken);
                return null;
            }
            await AcceptAsync(tokens, expectedSubject, rotation.Token);
            return _access;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Any failure, including cancellation, revokes the newly issued refresh token before
    /// rethrowing, so rejected tokens are not left behind.
    /// </summary>
    private async Task AcceptAsync(MailOAuthTokens tokens, string expectedSubject, CancellationToken token)
    {
        try
        {
            // ExpiresIn must be between 1 and 300 seconds, and the scope must match exactly.
            if (tokens.Scope != "mail/rules.author" ||
                tokens.ExpiresIn is < 1 or > 300 ||
                !MailAuthorizationProtocol.IsToken(tokens.AccessToken) ||
                !MailAuthorizationProtocol.IsToken(tokens.RefreshToken))
                throw new MailSignInException("AI rule authorization returned an unexpected permission.", false);
            var profile = await _transport.ProfileAsync(tokens.AccessToken, token);
            token.ThrowIfCancellationRequested();
            // Owns is rechecked after the profile await, because the signed-in account may have
            // changed meanwhile.
            if (profile.Subject != expectedSubject || !Owns(expectedSubject))
                throw new MailSignInException(
                    "Authorize AI rule assistance with the same IxberexAI account that is signed in to Mail.",
                    false);
            await _store.SaveAsync(new(expectedSubject, tokens.RefreshToken), token);
            token.ThrowIfCancellationRequested();
            // An owner change during the save turns into cancellation, and the catch below then
            // revokes the token just saved.
            if (!Owns(expectedSubject)) throw new OperationCanceledException(token);
            _accessLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, _identity.Token);
            // ExpiresAt is now plus max(0, ExpiresIn − 30). For example, ExpiresIn 20 gives 0, so
            // this access is already stale and the next GetAccessAsync refreshes.
            _access = new(
                expectedSubject,
                tokens.AccessToken,
                DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, tokens.ExpiresIn - 30)),
                Guid.NewGuid(),
                _accessLifetime.Token);
        }
        catch
        {
            await RevokeQuietly(tokens.RefreshToken);
            throw;
        }
    }

    /// <summary>
    /// Best effort with its own 5-second limit, independent of caller and lifetime tokens, so
    /// revocation is still attempted after those are cancelled. Errors are swallowed.
    /// </summary>
    private async Task RevokeQuietly(string refresh)
    {
        try
        {
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _transport.RevokeAsync(refresh, stop.Token);
        }
        catch { }
    }

    /// <summary>
    /// Cancels identity before waiting on the gate, so an operation holding the gate aborts and
    /// releases it. It then clears and revokes whatever credential is saved, without an ownership
    /// check.
    /// </summary>
    public async Task ClearAsync(CancellationToken token)
    {
        if (_disposed) return;
        _identity.Cancel();
        _identity.Dispose();
        _identity = new();
        InvalidateAccess();
        await _gate.WaitAsync(token);
        try
        {
            _lease ??= await _store.AcquireLeaseAsync(token);
            var saved = await _store.ReadAsync(token);
            await _store.ClearAsync(token);
            if (saved is not null) await RevokeQuietly(saved.RefreshToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Cancels lifetime and identity before waiting, so any gate holder ends early. The lease and
    /// transport are disposed while the gate is held.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _owner.Changed -= OwnerChanged;
        _lifetime.Cancel();
        _identity.Cancel();
        InvalidateAccess();
        await _gate.WaitAsync();
        try
        {
            if (_lease is not null) await _lease.DisposeAsync();
            _transport.Dispose();
        }
        finally
        {
            _gate.Release();
            _identity.Dispose();
            _lifetime.Dispose();
        }
    }
}
