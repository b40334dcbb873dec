/*
 * Holds one revocable mail/archive.ingest grant for the signed-in account: a refresh token kept in
 * the shared store and a short-lived access object cached in memory. Store and transport steps run
 * one at a time under a single-slot gate. Each operation links the caller's token, the session
 * lifetime and the current identity, so disposal or an account change cancels work in flight.
 * AuthorizeAsync and GetAccessCoreAsync both pass new tokens through AcceptAsync, which checks
 * scope, lifetime and profile before saving the refresh token and building the access.
 */
namespace SelveNex.Accounts;

using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

internal sealed class SharedMailCaptureSession:
	IMailCaptureAuthorizationSession, IMailCaptureAccessSession, IAsyncDisposable
{
	private readonly IMailAccountSession _owner;
	private readonly IMailOAuthTransport _transport;
	private readonly IMailRefreshTokenStore _store;
	/// <summary>
	/// Serialises every read-clear-save sequence so two operations never interleave their store and
	/// token steps.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	/// <summary>
	/// Cancelled only by DisposeAsync; operation and access lifetimes link to it.
	/// </summary>
	private readonly CancellationTokenSource _lifetime = new();
	/// <summary>
	/// Replaced rather than reset on each identity change or ClearAsync, so work linked to the old
	/// token stays cancelled while new work links to a fresh one.
	/// </summary>
	private CancellationTokenSource _identity = new();
	/// <summary>
	/// Backs the Revoked token of the cached access, and InvalidateAccess cancels it.
	/// </summary>
	private CancellationTokenSource? _accessLifetime;
	/// <summary>
	/// Acquired lazily on first store use and released only in DisposeAsync.
	/// </summary>
	private IAsyncDisposable? _lease;
	private MailCaptureAccess? _access;
	/// <summary>
	/// The last subject seen, which OwnerChanged compares with the current one to detect a real
	/// change.
	/// </summary>
	private string? _observedOwner;
	private bool _disposed;

	internal SharedMailCaptureSession(IMailAccountSession owner,
		IMailOAuthTransport transport,
		IMailRefreshTokenStore store)
	{
		_owner=owner;
		_transport=transport;
		_store=store;
		// Captured before subscribing so the first Changed event is compared with the starting
		// account.
		_observedOwner=owner.Profile?.Subject;
		_owner.Changed+=OwnerChanged;
	}

	/// <summary>
	/// Requires an undisposed session, a subject the store accepts, and equality with the owner's
	/// current subject.
	/// </summary>
	private bool Owns(string? expected)=>
		!_disposed&&ProtectedMailRefreshTokenStore.ValidSubject(expected)&&
		_owner.Profile?.Subject==expected;

	/// <summary>
	/// Cancelling the access lifetime sets Revoked on any access already handed out, so holders see
	/// the revocation even while they keep the object.
	/// </summary>
	private void InvalidateAccess()
	{
		_accessLifetime?.Cancel();
		_accessLifetime?.Dispose();
		_accessLifetime=null;
		_access=null;
	}

	// A suspended identity clears the routing subject without proving that the account
	// signed out. Keep the stored credential in that case; synchronous cancellation
	// prevents any token work attributed to the previous account.
	private void OwnerChanged(object? sender, EventArgs args)
	{
		string? current=_owner.Profile?.Subject;
		if(_observedOwner==current||_disposed) return;
		if(current is null&&_owner.IsIdentitySuspended)
		{
			_identity.Cancel();
			_identity.Dispose();
			_identity=new CancellationTokenSource();
			InvalidateAccess();
			return;
		}
		// A real switch or sign-out: record the new subject, cancel the old identity's work, then
		// remove the old account's credential.
		string? previous=_observedOwner;
		_observedOwner=current;
		_identity.Cancel();
		_identity.Dispose();
		_identity=new CancellationTokenSource();
		InvalidateAccess();
		// Runs in the background and swallows its own failures. It waits on the gate, so it runs
		// only after any in-flight operation finishes.
		if(previous is not null) _=ForgetPreviousOwnerAsync(previous);
	}

	private async Task ForgetPreviousOwnerAsync(string previous)
	{
		try
		{
			await _gate.WaitAsync(_lifetime.Token);
			try{_lease??=await _store.AcquireLeaseAsync(_lifetime.Token);
				SavedMailCredential? saved=await _store.ReadAsync(
					_lifetime.Token);
				// Clears only a record still owned by the previous subject, so a credential
				// already saved for the new account is kept.
				if(saved?.Subject!=previous) return;
				await _store.ClearAsync(_lifetime.Token);
				await RevokeQuietly(saved.RefreshToken);}
			finally{_gate.Release();}
		}catch{}
	}

	/// <summary>
	/// The returned source fires on caller cancellation, disposal or identity change, and the
	/// caller must dispose it.
	/// </summary>
	private CancellationTokenSource Operation(CancellationToken token)=>
		CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token,
			_identity.Token);

	public async Task AuthorizeAsync(string userId,SecureString password,
		string? expectedSubject,CancellationToken token)
	{
		// Checked before any work so a password is never sent on behalf of a subject that is not
		// the current owner.
		if(!Owns(expectedSubject))
			throw new MailSignInException(
				"Sign in to the same IxberexAI account before authorizing database storage.",
				false);
		using SecureString secret=password.Copy();secret.MakeReadOnly();
		using var operation=Operation(token);
		await _gate.WaitAsync(operation.Token);
		try
		{
			_lease??=await _store.AcquireLeaseAsync(operation.Token);
			// Invalidate stale access and clear the previous local record before the next
			// remote authentication so cancellation cannot revive it.
			SavedMailCredential? previous=await _store.ReadAsync(operation.Token);
			InvalidateAccess();await _store.ClearAsync(operation.Token);
			if(previous is not null)await RevokeQuietly(previous.RefreshToken);
			// Revoking the old token may take up to five seconds, so cancellation is checked again
			// before the network sign-in.
			operation.Token.ThrowIfCancellationRequested();
			var tokens=await _transport.NativeSignInAsync(userId,secret,operation.Token);
			await AcceptAsync(tokens,expectedSubject,operation.Token);
		}finally{_gate.Release();}
	}

	public async ValueTask<MailCaptureAccess?> GetAccessAsync(
		string expectedSubject,CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		// Once caller cancellation is observed, stop waiting immediately and observe the
		// still-running request on its own continuation so exceptions cannot become unobserved.
		Task<MailCaptureAccess?> renewal=GetAccessCoreAsync(expectedSubject,token);
		try{return await renewal.WaitAsync(token).ConfigureAwait(false);}
		catch(OperationCanceledException) when(token.IsCancellationRequested)
		{
			// Reading Exception marks a faulted renewal as observed. The options skip successful
			// and cancelled tasks.
			_=renewal.ContinueWith(completed=>_=completed.Exception,
				CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|
				TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously,
				TaskScheduler.Default);
			throw;
		}
	}

	private async Task<MailCaptureAccess?> GetAccessCoreAsync(
		string expectedSubject,CancellationToken token)
	{
		// Checked once before waiting and again inside the gate, because the owner may change
		// while waiting.
		if(!Owns(expectedSubject)) return null;
		using var operation=Operation(token);
		await _gate.WaitAsync(operation.Token);
		try
		{
			if(!Owns(expectedSubject)) return null;
			var current=_access;
			// Reuses the cache only if it is for this subject, unrevoked, and valid for more than
			// 15 more seconds. For example, ExpiresIn 300 gives a 270-second access, which is
			// reused until about 255 seconds after issue.
			if(current is not null&&current.Subject==expectedSubject&&
				!current.Revoked.IsCancellationRequested&&
				current.ExpiresAt>DateTimeOffset.UtcNow.AddSeconds(15))return current;
			_lease??=await _store.AcquireLeaseAsync(operation.Token);
			SavedMailCredential? saved=await _store.ReadAsync(operation.Token);
			if(saved is null||saved.Subject!=expectedSubject) return null;
			// Caller cancellation is honoured before rotation. Once the stored refresh token
			// is cleared, the exchange runs on its own bounded cancellation so it can finish
			// even if the caller cancels.
			operation.Token.ThrowIfCancellationRequested();
			// Links only lifetime and identity, with a 20-second cap, so disposal or an account
			// change can still stop the exchange.
			using var rotation=Operation(CancellationToken.None);
			rotation.CancelAfter(TimeSpan.FromSeconds(20));
			InvalidateAccess();
			await _store.ClearAsync(rotation.Token);
			var tokens=await _transport.RefreshAsync(saved.RefreshToken,rotation.Token);
			// A refresh that returns the same refresh token did not rotate. That token is revoked
			// and null is returned, leaving the store empty.
			if(tokens.RefreshToken==saved.RefreshToken)
			{
				await RevokeQuietly(tokens.RefreshToken);
				return null;
			}
			await AcceptAsync(tokens,expectedSubject,rotation.Token);
			return _access;
		}finally{_gate.Release();}
	}

	private async Task AcceptAsync(MailOAuthTokens tokens,string? expectedSubject,
		CancellationToken token)
	{
		// Any failure, cancellation included, revokes the new refresh token before rethrowing.
		try
		{
			if(tokens.Scope!="mail/archive.ingest"||
				tokens.ExpiresIn is<1 or>300||
				!MailAuthorizationProtocol.IsToken(tokens.AccessToken)||
				!MailAuthorizationProtocol.IsToken(tokens.RefreshToken))
				throw new MailSignInException(
					"Database authorization returned an unexpected permission.",false);
			var profile=await _transport.ProfileAsync(tokens.AccessToken,token);
			token.ThrowIfCancellationRequested();
			// Owns is rechecked because the signed-in account may have changed during the profile
			// call.
			if(profile.Subject!=expectedSubject||!Owns(expectedSubject))
				throw new MailSignInException(
					"Authorize database storage with the same IxberexAI account that is signed in to Mail.",
					false);
			await _store.SaveAsync(new SavedMailCredential(expectedSubject!,
				tokens.RefreshToken),token);
			token.ThrowIfCancellationRequested();
			// Ownership may be lost during the save. Throwing here sends control to the catch,
			// which revokes the refresh token.
			if(!Owns(expectedSubject)) throw new OperationCanceledException(token);
			_accessLifetime=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token,
				_identity.Token);
			// Expiry is set 30 seconds before the server lifetime and floored at zero. For
			// example, ExpiresIn 60 gives 30 seconds.
			_access=new MailCaptureAccess(expectedSubject!,tokens.AccessToken,
				DateTimeOffset.UtcNow.AddSeconds(Math.Max(0,tokens.ExpiresIn-30)),
				Guid.NewGuid(),_accessLifetime.Token);
		}catch{await RevokeQuietly(tokens.RefreshToken);throw;}
	}

	/// <summary>
	/// Its own five-second limit makes revocation independent of caller and session cancellation,
	/// and all errors are ignored.
	/// </summary>
	private async Task RevokeQuietly(string refresh)
	{
		try
		{
			using var stop=new CancellationTokenSource(TimeSpan.FromSeconds(5));
			await _transport.RevokeAsync(refresh,stop.Token);
		}catch{}
	}

	public async Task ClearAsync(CancellationToken token)
	{
		if(_disposed) return;
		// Cancelled before waiting on the gate so a pending operation stops and releases it.
		_identity.Cancel();_identity.Dispose();_identity=new CancellationTokenSource();
		InvalidateAccess();
		await _gate.WaitAsync(token);
		try
		{
			_lease??=await _store.AcquireLeaseAsync(token);
			var saved=await _store.ReadAsync(token);
			await _store.ClearAsync(token);
			// The record is cleared and revoked whatever subject it belongs to.
			if(saved is not null)await RevokeQuietly(saved.RefreshToken);
		}finally{_gate.Release();}
	}

	public async ValueTask DisposeAsync()
	{
		if(_disposed) return;
		// Set first so Owns fails and OwnerChanged ignores later events.
		_disposed=true;
		_owner.Changed-=OwnerChanged;
		_lifetime.Cancel();
		_identity.Cancel();
		InvalidateAccess();
		// Waits without a token so the lease and transport are disposed only after any running
		// operation releases the gate.
		await _gate.WaitAsync();
		try
		{
			if(_lease is not null)await _lease.DisposeAsync();
			_transport.Dispose();
		}finally{_gate.Release();_identity.Dispose();_lifetime.Dispose();}
	}
}
