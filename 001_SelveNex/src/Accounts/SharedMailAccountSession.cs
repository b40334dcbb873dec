/*
 * Keeps one shared mail account's OAuth session: browser or password sign-in, explicit and
 * background startup resume from a saved refresh token, renewal of short-lived read access,
 * sign-out and disposal. A one-permit semaphore serializes every step that changes Profile, the
 * token fields, the read grant or the store, and each path raises Changed when it finishes. The
 * saved refresh token is single-use, so every refresh path deletes it from the store before
 * sending it. A replacement is saved only after a profile check, and it is revoked if anything
 * fails before it becomes live. Deliberate user actions set a flag that stops the background
 * resume loop.
 */
using System.IO;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveNex.Accounts;

internal sealed class SharedMailAccountSession :
    IMailAccountSession, IAsyncDisposable, IMailRenewableReadAccessSession, IMailReadAccessSession,
    IMailStartupAccountSession
{
    /// <summary>
    /// Collaborators: the transport performs sign-in, exchange, refresh, profile and revoke calls,
    /// and the store holds the single saved subject and refresh-token pair.
    /// </summary>
    private IMailOAuthTransport _transport;
    private IMailAuthorizationBrowser _browser;
    private IMailAuthorizationCallbackFactory _callbacks;
    private IMailRefreshTokenStore _store;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Deliberate sign-in paths and the startup attempt try for this without waiting and give up if
    /// it is taken; sign-out, read-access lookups, renewal and disposal wait for it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync, and linked into every attempt's token, so disposal aborts
    /// any network or store call in flight.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    // Separate from _lifetime: cancelled once a deliberate action suppresses
    // the startup resume.
    private readonly CancellationTokenSource _startupStop = new();
    /// <summary>
    /// Pause between startup attempts that found the identity service unreachable; defaults to 30
    /// s.
    /// </summary>
    private readonly TimeSpan _startupRetryDelay;
    /// <summary>
    /// The linked source of the attempt currently holding the gate, so Cancel and SignOutAsync can
    /// abort it; each finally resets it.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>
    /// The refresh token this instance believes is saved; renewal refuses to proceed if the store
    /// holds a different one.
    /// </summary>
    private string? _refreshToken;
    private MailOAuthTokens? _tokens;
    /// <summary>
    /// Acquired lazily by the first operation that needs the store and released only in
    /// DisposeAsync, never by sign-out.
    /// </summary>
    private IAsyncDisposable? _storeLease;
    private bool _disposed;
    // A deliberate sign-in must have the final startup-resume decision. Later
    // callers cooperatively observe this without holding _gate.
    private volatile bool _startupResumeSuppressed;
    /// <summary>
    /// True only while the ResumeSavedAsync loop is running, including its retry delays.
    /// </summary>
    private volatile bool _startupResumePending;
    /// <summary>
    /// 0 when idle and 1 while a startup loop runs; the compare-exchange below admits one loop at a
    /// time.
    /// </summary>
    private int _startupResumeRunning;
    /// <summary>
    /// The current read grant, whose token is passed in from _readLifetime, so cancelling that
    /// source ends the grant.
    /// </summary>
    private MailReadAccess? _readAccess;
    private CancellationTokenSource? _readLifetime;

    public SharedMailAccountSession(
        IMailOAuthTransport transport,
        IMailAuthorizationBrowser browser,
        IMailAuthorizationCallbackFactory callbacks,
        IMailRefreshTokenStore store,
        TimeProvider? timeProvider = null,
        TimeSpan? startupRetryDelay = null)
    {
        _transport = transport;
        _browser = browser;
        _callbacks = callbacks;
        _store = store;
        _clock = timeProvider ?? TimeProvider.System;
        _startupRetryDelay = startupRetryDelay ?? TimeSpan.FromSeconds(30);
    }

    public bool IsEnabled => true;
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Set by a failed renewal whose cause looks temporary (network, IO, cancellation or a
    /// transient typed error); sign-in acceptance and sign-out clear it.
    /// </summary>
    public bool IsIdentitySuspended { get; private set; }
    public MailAccountProfile? Profile { get; private set; }
    public string? Notice { get; private set; }
    public bool IsStartupResumePending => _startupResumePending;
    public event EventHandler? Changed;

    public async Task SignInWithPasswordAsync(
        string userId,
        SecureString password,
        CancellationToken cancellationToken = default)
    {
        // Runs before the account check, so even a rejected call stops the background startup
        // resume.
        SuppressStartupResume();
        // Switching accounts requires an explicit sign-out first; nothing is cleared in that case.
        if (Profile is not null)
        {
            throw new MailSignInException("Sign out before switching IxberexAI accounts.", isTransient: false);
        }

        // Works on a private read-only copy that is disposed when the method ends, leaving the
        // caller's SecureString untouched.
        using var secret = password.Copy();
        secret.MakeReadOnly();
        await RunAsync(async token =>
        {
            SavedMailCredential? previous;
            // An unreadable store entry counts as no previous credential, but cancellation still
            // propagates.
            try { previous = await _store.ReadAsync(token); }
            catch (Exception exception) when (exception is not OperationCanceledException) { previous = null; }
            // Local state and the saved entry go before the old token is revoked, so a revocation
            // failure cannot leave the old credential saved.
            await ClearLocalAsync();
            if (previous is not null) await TryRevokeAsync(previous.RefreshToken);
            // ClearLocalAsync and TryRevokeAsync ignore this token, so cancellation is checked
            // here before the network sign-in starts.
            token.ThrowIfCancellationRequested();
            var tokens = await _transport.NativeSignInAsync(userId, secret, token);
            // No expected subject: a fresh sign-in may accept any account.
            await AcceptAsync(tokens, expectedSubject: null, token);
        }, cancellationToken);
    }

    public Task SignInAsync(
        bool createAccount = false,
        CancellationToken cancellationToken = default)
    {
        SuppressStartupResume();
        if (Profile is not null)
        {
            // The method is not async, so the error is returned as a faulted task rather than
            // thrown to the caller synchronously.
            return Task.FromException(new MailSignInException(
                "Sign out before switching IxberexAI accounts.",
                isTransient: false));
        }
        return RunAsync(async token =>
        {
            SavedMailCredential? previous;
            try { previous = await _store.ReadAsync(token); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            { previous = null; }
            await ClearLocalAsync();
            if (previous is not null) await TryRevokeAsync(previous.RefreshToken);
            token.ThrowIfCancellationRequested();
            // The callback listener exists before the browser opens and is disposed when the
            // lambda ends.
            await using var callback = _callbacks.Start();
            // The state value goes to both Authorize and WaitForCodeAsync, and the verifier to
            // both Authorize and ExchangeAsync, tying the returned code to this request.
            var verifier = MailAuthorizationProtocol.RandomSecret();
            var state = MailAuthorizationProtocol.RandomSecret();
            _browser.Open(MailAuthorizationProtocol.Authorize(
                callback.RedirectUri, verifier, state, createAccount));
            // Bounded by RunAsync's five-minute cap and by Cancel.
            var code = await callback.WaitForCodeAsync(state, token);
            var tokens = await _transport.ExchangeAsync(
                code, callback.RedirectUri, verifier, token);
            await AcceptAsync(tokens, expectedSubject: null, token);
        }, cancellationToken);
    }

    public Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        SuppressStartupResume();
        return RunAsync(async token =>
        {
            // An explicit resume with nothing saved fails with a typed error that RunAsync passes
            // through unchanged.
            var saved = await _store.ReadAsync(token)
                ?? throw new MailSignInException(
                    "There is no saved sign-in. Choose Sign in with IxberexAI.",
                    isTransient: false);
            await RestoreAsync(saved, token);
        }, cancellationToken);
    }

    public async Task ResumeSavedAsync(CancellationToken cancellationToken = default)
    {
        // A cheap exit before taking the running flag; the loop condition repeats these checks.
        if (_disposed || _startupResumeSuppressed || Profile is not null) return;
        if (Interlocked.CompareExchange(ref _startupResumeRunning, 1, 0) != 0) return;
        // Caller cancellation, disposal and any deliberate action each end the loop and its delay.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token, _startupStop.Token);
        try
        {
            _startupResumePending = true;
            // Only a true result repeats: the service was unreachable. False covers success,
            // nothing saved, suppression, failure and a busy gate.
            while (!_disposed && !_startupResumeSuppressed && Profile is null &&
                   await ResumeSavedAttemptAsync(lifetime.Token).ConfigureAwait(false))
            {
                // The background task owns retry cadence; never reenter the
                // sign-in gate immediately after a transient failure.
                await Task.Delay(_startupRetryDelay, lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on cancellation too, so observers of IsStartupResumePending always see the loop
            // end.
            _startupResumePending = false;
            Interlocked.Exchange(ref _startupResumeRunning, 0);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task<bool> ResumeSavedAttemptAsync(CancellationToken cancellationToken)
    {
        // Startup background resume must never cost the user's first paint. If a
        // visible sign-in or a close/sign-out is in progress, defer rather than
        // blocking for its complete OAuth timeout.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }
        // Each attempt gets its own 30 s cap, independent of the retry delay between attempts.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(TimeSpan.FromSeconds(30));
        var consumed = false;
        try
        {
            // Rechecked under the gate because a deliberate action may have completed between the
            // caller's check and acquiring it.
            if (_disposed || _startupResumeSuppressed || Profile is not null) return false;
            // Published as pending so Cancel and SignOutAsync can abort this attempt.
            _pending = attempt;
            IsBusy = true;
            Notice = null;
            Changed?.Invoke(this, EventArgs.Empty);
            if (_storeLease is null)
            {
                _storeLease = await _store.AcquireLeaseAsync(attempt.Token).ConfigureAwait(false);
            }

            // No refresh unless a refresh credential is actually saved.
            var saved = await _store.ReadAsync(attempt.Token).ConfigureAwait(false);
            attempt.Token.ThrowIfCancellationRequested();
            // Suppression is rechecked after the awaited read, since a deliberate action may have
            // started meanwhile.
            if (saved is null || _startupResumeSuppressed)
            {
                return false;
            }

            // A consented offline refresh cannot be attempted while the
            // identity service is unreachable. Keep the credential and work
            // local until a bounded probe succeeds; do not log a restore
            // failure or disable Mail's local store.
            if (_transport is IMailAuthorizationServiceAvailability availability &&
                !await availability.IsAvailableAsync(attempt.Token).ConfigureAwait(false))
            {
                Notice = "Waiting for a connection to IxberexAI. " +
                         "Database saving will resume automatically when the service is reachable.";
                // The saved credential is left alone; the caller waits _startupRetryDelay (30 s by
                // default) and tries again.
                return true;
            }
            attempt.Token.ThrowIfCancellationRequested();

            // Rotation is single-use. Consume the saved token before refreshing:
            // if anything fails after renewal, no already-spent refresh token is
            // left behind for a second restart to replay.
            consumed = true;
            await RestoreAsync(saved, attempt.Token).ConfigureAwait(false);
            // Success ends the loop.
            return false;
        }
        catch (Exception)
        {
            // Failures before consumption, such as the lease, read or availability probe, keep the
            // saved credential. After consumption the store is cleared again: if SaveAsync wrote a
            // new token but cancellation then fired, AcceptAsync revokes it and this clear deletes
            // its saved copy.
            if (consumed)
            {
                try { await ClearLocalAsync().ConfigureAwait(false); }
                catch { /* saved mail remains */ }
            }
            // The notice is skipped when the loop itself was cancelled. The 30 s attempt cap alone
            // does not cancel cancellationToken, so a timeout still shows it.
            if (!_disposed && !_startupResumeSuppressed && !cancellationToken.IsCancellationRequested)
            {
                Notice = "Your saved IxberexAI sign-in could not resume. " +
                         "Database saving is paused; sign in with IxberexAI to continue. " +
                         "Saved mail is preserved.";
            }
            // A real failure is not retried.
            return false;
        }
        finally
        {
            // Only clears _pending if no newer attempt replaced it.
            if (ReferenceEquals(_pending, attempt))
            {
                _pending = null;
            }
            IsBusy = false;
            _gate.Release();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task RestoreAsync(SavedMailCredential saved, CancellationToken token)
    {
        // Both callers rely on this clear to delete the saved token before it is sent for refresh.
        await ClearLocalAsync().ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        var tokens = await _transport.RefreshAsync(saved.RefreshToken, token).ConfigureAwait(false);
        // An unchanged refresh token means the service did not rotate it; it is revoked and
        // rejected rather than kept for reuse.
        if (tokens.RefreshToken == saved.RefreshToken)
        {
            await TryRevokeAsync(tokens.RefreshToken).ConfigureAwait(false);
            throw new MailSignInException(
                "The sign-in session could not be renewed safely. Please sign in again.", isTransient: false);
        }
        // Passing the saved subject rejects a refresh that answers for a different account.
        await AcceptAsync(tokens, saved.Subject, token).ConfigureAwait(false);
    }

    private async Task AcceptAsync(
        MailOAuthTokens tokens,
        string? expectedSubject,
        CancellationToken cancellationToken)
    {
        // Expiry is set 30 s early: ExpiresIn 3600 gives now + 3570 s, while ExpiresIn 20 gives
        // Max(0, −10) = 0, so the read grant is already expired and GetReadAccessAsync returns
        // null.
        var expiresAt = _clock.GetUtcNow().AddSeconds(
            Math.Max(0, tokens.ExpiresIn - 30));
        try
        {
            var profile = await _transport.ProfileAsync(tokens.AccessToken, cancellationToken);
            if (expectedSubject is not null && profile.Subject != expectedSubject)
            {
                throw new MailSignInException(
                    "The saved sign-in belongs to a different account. Please sign in again.",
                    isTransient: false);
            }

            // Saved before any in-memory state is set, so memory never reports a session whose
            // refresh handle was not persisted.
            await _store.SaveAsync(
                new SavedMailCredential(profile.Subject, tokens.RefreshToken), cancellationToken);
            // Cancellation after the save still aborts; the catch revokes the new token and the
            // callers' clear removes its saved copy.
            cancellationToken.ThrowIfCancellationRequested();
            _refreshToken = tokens.RefreshToken;
            _tokens = tokens;
            Profile = profile;
            IsIdentitySuspended = false;
            // Each accepted sign-in gets a fresh lifetime and session id; earlier paths have
            // already disposed the previous lifetime through ClearLocalAsync.
            _readLifetime = new CancellationTokenSource();
            _readAccess = new MailReadAccess(profile.Subject, tokens.AccessToken, expiresAt,
                Guid.NewGuid(), _readLifetime.Token, tokens.Scope);
        }
        catch
        {
            // A broken profile request or interrupted store write has no saved
            // credential to keep. Revoke the just-issued token when possible;
            // the preview account remains usable and the saved index is kept.
            await TryRevokeAsync(tokens.RefreshToken);
            // The original exception is rethrown after the revocation attempt.
            throw;
        }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // Done before waiting on the gate: cancelling the pending attempt lets its holder release
        // the gate quickly, and handed-out read grants end at once.
        IsIdentitySuspended = false;
        Cancel();
        _readLifetime?.Cancel();
        // Sign-out waits its turn behind in-flight work instead of failing like sign-in.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            IsIdentitySuspended = false;
            IsBusy = true; Notice = null; Changed?.Invoke(this, EventArgs.Empty);
            _storeLease ??= await _store.AcquireLeaseAsync(cancellationToken);
            // Prefers the in-memory token and falls back to the saved one; an unreadable store is
            // ignored.
            string? refresh = _refreshToken;
            if (refresh is null)
            {
                try { refresh = (await _store.ReadAsync(cancellationToken))?.RefreshToken; }
                catch (Exception)
                {
                }
            }
            await ClearLocalAsync();
            // Revocation follows the local clear and swallows its own errors.
            if (refresh is not null) await TryRevokeAsync(refresh);
        }
        catch (Exception)
        {
            // Lease acquisition or store-clear failures, including cancellation, all become this
            // one retry message.
            throw new MailSignInException("The saved sign-in could not be removed. Please retry sign-out.", isTransient: false);
        }
        finally
        {
            IsBusy = false; _gate.Release(); Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task RunAsync(
        Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        // Checked before the gate, so a disposed session throws ObjectDisposedException instead of
        // a typed sign-in error.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Concurrent deliberate actions fail fast instead of queueing behind a browser wait.
        if (!await _gate.WaitAsync(0, cancellationToken))
        {
            throw new MailSignInException("A sign-in operation is already in progress.", isTransient: false);
        }
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token);
        // Five minutes covers the browser round trip; _lifetime and Cancel can end it sooner.
        attempt.CancelAfter(TimeSpan.FromMinutes(5));
        _pending = attempt;
        IsBusy = true;
        Notice = null;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            if (_storeLease is null)
            {
                _storeLease = await _store.AcquireLeaseAsync(attempt.Token);
            }
            await action(attempt.Token);
        }
        catch (Exception exception)
        {
            // A failed save or profile check must not leave a remote session
            // whose only recovery handle was never persisted.
            if (_storeLease is not null) await ClearLocalAsync();
            // Every unexpected failure must surface as a typed, displayable
            // error, like the sign-out path does.
            if (exception is OperationCanceledException)
            {
                // Cancellation and timeout both map to this message, and the catch above has
                // already cleared local state.
                throw new MailSignInException(
                    "Sign-in was cancelled or timed out. Your preview mail has not changed.",
                    isTransient: false);
            }
            if (exception is MailSignInException)
            {
                // Typed errors from the action keep their own message.
                throw;
            }
            throw new MailSignInException(
                "Shared sign-in could not finish. Please try again later. Your preview mail has not changed.",
                isTransient: false);
        }
        finally
        {
            // Cleared unconditionally because only one gated operation can own _pending here.
            _pending = null;
            IsBusy = false;
            _gate.Release();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task ClearLocalAsync()
    {
        // In-memory state is dropped before the store call, so it is gone even if that call
        // throws; CancellationToken.None keeps cancellation from skipping the store clear.
        ClearReadAccess();
        Profile = null;
        _tokens = null;
        _refreshToken = null;
        await _store.ClearAsync(CancellationToken.None);
    }

    public async ValueTask<MailReadAccess?> GetReadAccessAsync(
        string expectedSubject, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(token);
        try
        {
            // Returns nothing while another operation holds IsBusy, rather than a grant that may
            // be mid-change.
            if (_disposed || IsBusy) return null;
            var access = _readAccess;
            // Null on any subject mismatch, expiry (already 30 s early) or revocation.
            return access is null ||
                   Profile?.Subject != expectedSubject ||
                   access.Subject != expectedSubject ||
                   access.ExpiresAt <= _clock.GetUtcNow() ||
                   access.Revoked.IsCancellationRequested
                ? null : access;
        }
        finally { _gate.Release(); }
    }

    public async ValueTask<MailReadAccess?> GetRenewedReadAccessAsync(
        string expectedSubject, CancellationToken token)
    {
        // A superseded/offline page-load retry must not wait for the 20 s
        // renewal guard. The inner retirement path still owns final local cleanup.
        token.ThrowIfCancellationRequested();
        // Renewal starts at once and keeps running under its own timeouts even if this caller
        // stops waiting.
        var renewal = RenewReadAccessCoreAsync(expectedSubject, token);
        try
        {
            // WaitAsync lets the caller abandon the wait when its token fires, without cancelling
            // the renewal itself.
            return await renewal.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // With both flags set, this runs only on a fault; reading Exception marks the
            // abandoned renewal's failure as observed.
            renewal.ContinueWith(
                static completed => _ = completed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
            throw;
        }
    }

    private async Task<MailReadAccess?> RenewReadAccessCoreAsync(
        string expectedSubject, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(token);
        var identityChanged = false;
        bool consumed = false;
        MailReadAccess? previous; CancellationTokenSource? readLifetime; MailOAuthTokens? oldTokens;
        CancellationTokenSource? renewal = null;
        CancellationTokenSource? preparation = null;
        try
        {
            // Renewal proceeds only for an idle session with the same subject, a live grant and
            // lifetime, matching token scope, and one of the two read scopes.
            if (_disposed || IsBusy || Profile?.Subject != expectedSubject ||
                (previous = _readAccess) is null || previous.Subject != expectedSubject ||
                previous.Revoked.IsCancellationRequested ||
                (readLifetime = _readLifetime) is null || readLifetime.IsCancellationRequested ||
                (oldTokens = _tokens) is null ||
                oldTokens.Scope != previous.Scope ||
                previous.Scope is not ("mail/archive.read" or "mail/archive.read mail/archive.keys"))
            {
                return null;
            }
            // More than 30 s left returns the existing grant: 45 s left returns it, 25 s left
            // renews.
            if (previous.ExpiresAt > _clock.GetUtcNow().AddSeconds(30)) return previous;

            // Includes the caller's token, so the caller can still cancel while nothing has been
            // consumed.
            preparation = CancellationTokenSource.CreateLinkedTokenSource(
                token, _lifetime.Token, previous.Revoked);
            preparation.CancelAfter(TimeSpan.FromSeconds(20));
            _pending = preparation;
            _storeLease ??= await _store.AcquireLeaseAsync(preparation.Token);
            var saved = await _store.ReadAsync(preparation.Token);
            // A saved entry that differs from the token this session holds means it is not ours to
            // spend, so renewal is refused.
            if (saved is null || saved.Subject != expectedSubject || saved.RefreshToken != _refreshToken)
            {
                throw new MailSignInException("The read session needs native sign-in again.", isTransient: false);
            }
            preparation.Token.ThrowIfCancellationRequested();
            // Drops the caller's token: once the saved token is spent, the refresh must finish or
            // fail under its own 20 s cap, not be abandoned by a page-load cancel.
            renewal = CancellationTokenSource.CreateLinkedTokenSource(
                _lifetime.Token, previous.Revoked);
            renewal.CancelAfter(TimeSpan.FromSeconds(20));
            _pending = renewal;
            // Rotation is single-use: retire the old credential before talking
            // to the service so a restart during RefreshAsync cannot resend it.
            await _store.ClearAsync(renewal.Token);
            consumed = true;
            // From here consumed is true, so any failure falls into the full cleanup below.
            _refreshToken = null;
            var renewed = await _transport.RefreshAsync(saved.RefreshToken, renewal.Token);
            try
            {
                // The renewed token must rotate, keep the scope, last 51–300 s and be well-formed.
                // ExpiresIn 51 leaves a 21 s grant after the 30 s margin; 50 is rejected.
                if (renewed.RefreshToken == saved.RefreshToken ||
                    renewed.Scope != oldTokens.Scope ||
                    renewed.ExpiresIn is < 51 or > 300 ||
                    !MailAuthorizationProtocol.IsToken(renewed.AccessToken) ||
                    !MailAuthorizationProtocol.IsToken(renewed.RefreshToken))
                {
                    throw new MailSignInException("The read session could not be renewed safely.", isTransient: false);
                }
                var profile = await _transport.ProfileAsync(renewed.AccessToken, renewal.Token);
                // Also rejects the result if sign-out or a new sign-in replaced the read lifetime
                // during the awaits.
                if (profile.Subject != expectedSubject || Profile?.Subject != expectedSubject ||
                    !ReferenceEquals(_readLifetime, readLifetime))
                {
                    throw new MailSignInException("The renewed read session belongs to a different account.", isTransient: false);
                }
                await _store.SaveAsync(new SavedMailCredential(expectedSubject, renewed.RefreshToken), renewal.Token);
                renewal.Token.ThrowIfCancellationRequested();
                // Disposal or revocation during the save turns into failure, and the catch revokes
                // the new token.
                if (_disposed || readLifetime.IsCancellationRequested || Profile?.Subject != expectedSubject)
                    throw new OperationCanceledException(renewal.Token);
                _tokens = renewed;
                _refreshToken = renewed.RefreshToken;
                // The session id carries over, so holders see the same session with a new token
                // and expiry.
                _readAccess = new MailReadAccess(expectedSubject, renewed.AccessToken,
                    _clock.GetUtcNow().AddSeconds(renewed.ExpiresIn - 30), previous.SessionId,
                    readLifetime.Token, renewed.Scope);
                return _readAccess;
            }
            catch
            {
                // The just-returned credential was never made usable; revoke it
                // before the outer handler clears local state.
                await TryRevokeAsync(renewed.RefreshToken);
                throw;
            }
        }
        catch (OperationCanceledException) when (!consumed && token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Temporariness is recorded here only; the caller always gets a non-transient error.
            IsIdentitySuspended = exception is HttpRequestException or IOException or OperationCanceledException ||
                (exception is MailSignInException typed && typed.IsTransient);
            ClearReadAccess();
            Profile = null;
            _tokens = null;
            _refreshToken = null;
            // Best-effort: cleanup continues even if the store cannot be cleared.
            try { await _store.ClearAsync(CancellationToken.None); }
            catch
            {
            }
            Notice = "Database status needs IxberexAI sign-in again. Saved local and server mail is preserved.";
            identityChanged = true;
            throw new MailSignInException("The read session could not be renewed. Sign in with IxberexAI again.", isTransient: false);
        }
        finally
        {
            // _pending is cleared only if it is still one of this call's sources.
            if (ReferenceEquals(_pending, renewal) || ReferenceEquals(_pending, preparation)) _pending = null;
            preparation?.Dispose();
            renewal?.Dispose();
            _gate.Release();
            // Changed is raised only when the identity was cleared, not for a plain or skipped
            // renewal.
            if (identityChanged) Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ClearReadAccess()
    {
        _readAccess = null;
        // Cancelled before disposal so every grant holding its token observes revocation first.
        _readLifetime?.Cancel();
        _readLifetime?.Dispose();
        _readLifetime = null;
    }

    private async Task TryRevokeAsync(string refreshToken)
    {
        // Shutdown, sign-out, and provider replacement cannot wait indefinitely
        // for the service. The caller always clears local state first and
        // revocation is best-effort by design.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            // Uses its own 5 s timeout, independent of any caller or lifetime token.
            await _transport.RevokeAsync(refreshToken, timeout.Token);
        }
        catch (Exception)
        {
            // Local credential cleanup must still succeed when the service cannot
            // be reached; otherwise sign-out would leave the account active. The
            // single-use refresh token expires naturally, so do not overstate
            // this as an impossible immediate server invalidation.
            Notice = "The previous sign-in was removed from this device, but the service could not confirm revocation. " +
                     "That server session may remain valid until it expires.";
        }
    }

    public void Cancel()
    {
        // Cancelling also counts as a deliberate action for the startup resume.
        SuppressStartupResume();
        // The pending source may already be disposed by a racing finally.
        try { _pending?.Cancel(); }
        catch (ObjectDisposedException) { /* acquisition completed first */ }
    }

    // Deliberate actions suppress the startup resume and stop its attempt. A
    // startup attempt already past its final checks may commit its verified
    // state first; the newer deliberate action will cancel and clear it before
    // publishing its own.
    private void SuppressStartupResume()
    {
        // The flag is set before cancelling, so a loop woken by the cancellation sees it.
        _startupResumeSuppressed = true;
        try { _startupStop.Cancel(); }
        catch (ObjectDisposedException) { /* provider closed first */ }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeat calls return immediately.
        if (_disposed) return;
        _disposed = true;
        // Read grants end before waiting for the gate, so holders stop using them immediately.
        ClearReadAccess();
        _lifetime.Cancel();
        // Cancels the gate holder's attempt so the wait below does not last through a sign-in.
        Cancel();
        await _gate.WaitAsync();
        try
        {
            // Cleared again under the gate because an operation may have published new state
            // before seeing cancellation.
            ClearReadAccess();
            Profile = null;
            _tokens = null; _refreshToken = null;
            _transport.Dispose();
            // The app intentionally keeps the credential for restart. Release
            // only this instance's vault lease, not the user's saved sign-in.
            if (_storeLease is not null) await _storeLease.DisposeAsync();
        }
        finally
        {
            _gate.Release();
            // Disposed last, after the gate is released, so no remaining step can cancel a
            // disposed source.
            _lifetime.Dispose();
            _startupStop.Dispose();
        }
    }
}
