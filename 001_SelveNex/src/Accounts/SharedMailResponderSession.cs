/*
 * Defines the response-generation access object and a session that obtains, caches and renews it
 * for the Mail account currently signed in. The session keeps one refresh token in the shared
 * store and one access in memory. Store and transport work runs under a single-slot gate, with
 * cancellation linked to the caller, the session lifetime and the current identity. Sign-in and
 * renewal both pass new tokens through AcceptAsync, which requires the mail/responders.generate
 * scope and a matching profile subject before saving. An owner change revokes cached access at
 * once and removes the previous account's stored credential in the background.
 */
namespace SelveNex.Accounts;

using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Verified response-generation authority. It is deliberately distinct from
/// inbox reading, database export, and rule authoring.</summary>
internal sealed class MailResponderAccess
{
	public MailResponderAccess(string subject,string token,DateTimeOffset expiresAt,
		Guid sessionId,CancellationToken revoked)
	{
		Subject=subject;Token=token;ExpiresAt=expiresAt;SessionId=sessionId;Revoked=revoked;
	}
	public string Subject{get;}
	public string Token{get;}
	public DateTimeOffset ExpiresAt{get;}
	public Guid SessionId{get;}
	/// <summary>
	/// Cancelled when the session invalidates this access, whether by owner change, clear, renewal
	/// or disposal.
	/// </summary>
	public CancellationToken Revoked{get;}
	public string Scope=>"mail/responders.generate";
	/// <summary>
	/// Returns fixed text, so formatting the object never includes Token.
	/// </summary>
	public override string ToString()=>
		"Verified Mail response-generation access (redacted)";
}

internal sealed class SharedMailResponderSession:
	IMailResponderAuthorizationSession, IMailResponderAccessSession, IAsyncDisposable
{
	private readonly IMailAccountSession _owner;
	private readonly IMailOAuthTransport _transport;
	private readonly IMailRefreshTokenStore _store;
	/// <summary>
	/// One holder at a time for store reads, clears, saves and token exchanges.
	/// </summary>
	private readonly SemaphoreSlim _gate=new(1,1);
	private readonly CancellationTokenSource _lifetime=new();
	/// <summary>
	/// Swapped for a new source whenever the identity changes, so only work started under the old
	/// identity is cancelled.
	/// </summary>
	private CancellationTokenSource _identity=new();
	private CancellationTokenSource? _accessLifetime;
	/// <summary>
	/// Taken on first store access and held until disposal.
	/// </summary>
	private IAsyncDisposable? _lease;
	private MailResponderAccess? _access;
	/// <summary>
	/// Survives identity suspension, so a resumed identity with the same subject is not treated as
	/// a change.
	/// </summary>
	private string? _observedOwner;
	private bool _disposed;

	internal SharedMailResponderSession(IMailAccountSession owner,
		IMailOAuthTransport transport,IMailRefreshTokenStore store)
	{
		_owner=owner;_transport=transport;_store=store;
		_observedOwner=owner.Profile?.Subject;_owner.Changed+=OwnerChanged;
	}

	/// <summary>
	/// False after disposal, for a subject the store rejects, or when another account is signed in.
	/// </summary>
	private bool Owns(string? expected)=>
		!_disposed&&ProtectedMailRefreshTokenStore.ValidSubject(expected)&&
		_owner.Profile?.Subject==expected;

	private void InvalidateAccess()
	{
		_accessLifetime?.Cancel();_accessLifetime?.Dispose();
		_accessLifetime=null;_access=null;
	}

	private void OwnerChanged(object? sender,EventArgs args)
	{
		string? current=_owner.Profile?.Subject;
		if(_observedOwner==current||_disposed) return;
		// When the subject goes null only because the identity is suspended, work and cached
		// access are cancelled, but _observedOwner and the stored credential are kept.
		if(current is null&&_owner.IsIdentitySuspended)
		{
			_identity.Cancel();_identity.Dispose();_identity=new CancellationTokenSource();
			InvalidateAccess();return;
		}
		string? previous=_observedOwner;_observedOwner=current;
		_identity.Cancel();_identity.Dispose();_identity=new CancellationTokenSource();
		// Cached access is dropped synchronously, while store cleanup waits for the gate on a
		// background task.
		InvalidateAccess();if(previous is not null) _=ForgetPreviousOwnerAsync(previous);
	}

	private async Task ForgetPreviousOwnerAsync(string previous)
	{
		try
		{
			await _gate.WaitAsync(_lifetime.Token);
			try{_lease??=await _store.AcquireLeaseAsync(_lifetime.Token);
				var saved=await _store.ReadAsync(_lifetime.Token);
				// Skips cleanup if the stored record already belongs to someone other than the
				// previous subject.
				if(saved?.Subject!=previous) return;
				await _store.ClearAsync(_lifetime.Token);
				await RevokeQuietly(saved.RefreshToken);}
			finally{_gate.Release();}
		}catch{}
	}

	private CancellationTokenSource Operation(CancellationToken token)=>
		CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token,
			_identity.Token);

	public async Task AuthorizeAsync(string userId,SecureString password,
		string? expectedSubject,CancellationToken token)
	{
		// Rejects authorization unless expectedSubject is the account currently signed in to Mail.
		if(!Owns(expectedSubject))
			throw new MailSignInException(
				"Sign in to the same IxberexAI account before authorizing AI response assistance.",
				false);
		using SecureString secret=password.Copy();secret.MakeReadOnly();
		using var operation=Operation(token);
		await _gate.WaitAsync(operation.Token);
		try
		{
			_lease??=await _store.AcquireLeaseAsync(operation.Token);
			// The old record is read before clearing so its refresh token can still be revoked
			// afterwards.
			var previous=await _store.ReadAsync(operation.Token);
			InvalidateAccess();await _store.ClearAsync(operation.Token);
			if(previous is not null)await RevokeQuietly(previous.RefreshToken);
			// Rechecked after revocation, which can take up to five seconds, before credentials go
			// over the network.
			operation.Token.ThrowIfCancellationRequested();
			var tokens=await _transport.NativeSignInAsync(userId,secret,operation.Token);
			await AcceptAsync(tokens,expectedSubject,operation.Token);
		}finally{_gate.Release();}
	}

	public async ValueTask<MailResponderAccess?> GetAccessAsync(
		string expectedSubject,CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		var renewal=GetAccessCoreAsync(expectedSubject,token);
		// On caller cancellation this wait ends at once, while GetAccessCoreAsync keeps running
		// and releases the gate itself.
		try{return await renewal.WaitAsync(token).ConfigureAwait(false);}
		catch(OperationCanceledException) when(token.IsCancellationRequested)
		{
			// Observes a later fault so it is not reported as unobserved.
			_=renewal.ContinueWith(completed=>_=completed.Exception,
				CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|
				TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously,
				TaskScheduler.Default);
			throw;
		}
	}

	private async Task<MailResponderAccess?> GetAccessCoreAsync(
		string expectedSubject,CancellationToken token)
	{
		if(!Owns(expectedSubject)) return null;
		using var operation=Operation(token);
		await _gate.WaitAsync(operation.Token);
		try
		{
			// Rechecked inside the gate because the account may have changed while waiting.
			if(!Owns(expectedSubject)) return null;
			var current=_access;
			// ExpiresIn 100 gives an access valid for 70 seconds, reused up to about 55 seconds
			// after issue.
			if(current is not null&&current.Subject==expectedSubject&&
				!current.Revoked.IsCancellationRequested&&
				current.ExpiresAt>DateTimeOffset.UtcNow.AddSeconds(15))return current;
			_lease??=await _store.AcquireLeaseAsync(operation.Token);
			var saved=await _store.ReadAsync(operation.Token);
			if(saved is null||saved.Subject!=expectedSubject) return null;
			// This is the last point where the caller can cancel. Once the store is cleared, the
			// exchange must finish or no credential remains.
			operation.Token.ThrowIfCancellationRequested();
			// Independent of the caller but still stopped by disposal, an identity change or the
			// 20-second cap.
			using var rotation=Operation(CancellationToken.None);
			rotation.CancelAfter(TimeSpan.FromSeconds(20));
			InvalidateAccess();await _store.ClearAsync(rotation.Token);
			var tokens=await _transport.RefreshAsync(saved.RefreshToken,rotation.Token);
			// An unrotated refresh token is revoked and not saved back.
			if(tokens.RefreshToken==saved.RefreshToken)
			{
				await RevokeQuietly(tokens.RefreshToken);return null;
			}
			await AcceptAsync(tokens,expectedSubject,rotation.Token);
			return _access;
		}finally{_gate.Release();}
	}

	private async Task AcceptAsync(MailOAuthTokens tokens,string? expectedSubject,
		CancellationToken token)
	{
		// On any failure the new refresh token is revoked before rethrowing, so a rejected grant
		// does not stay usable.
		try
		{
			// The scope must match exactly, and ExpiresIn must be 1 to 300 seconds.
			if(tokens.Scope!="mail/responders.generate"||
				tokens.ExpiresIn is<1 or>300||
				!MailAuthorizationProtocol.IsToken(tokens.AccessToken)||
				!MailAuthorizationProtocol.IsToken(tokens.RefreshToken))
				throw new MailSignInException(
					"AI response authorization returned an unexpected permission.",false);
			var profile=await _transport.ProfileAsync(tokens.AccessToken,token);
			token.ThrowIfCancellationRequested();
			// The profile subject must match, and ownership must still hold after the network
			// call.
			if(profile.Subject!=expectedSubject||!Owns(expectedSubject))
				throw new MailSignInException(
					"Authorize AI response assistance with the same IxberexAI account that is signed in to Mail.",
					false);
			await _store.SaveAsync(new SavedMailCredential(expectedSubject!,
				tokens.RefreshToken),token);
			token.ThrowIfCancellationRequested();
			// Ownership lost during the save ends here as cancellation, which revokes the token.
			if(!Owns(expectedSubject)) throw new OperationCanceledException(token);
			_accessLifetime=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token,
				_identity.Token);
			// Expires 30 seconds early; the linked lifetime lets invalidation revoke it later.
			_access=new MailResponderAccess(expectedSubject!,tokens.AccessToken,
				DateTimeOffset.UtcNow.AddSeconds(Math.Max(0,tokens.ExpiresIn-30)),
				Guid.NewGuid(),_accessLifetime.Token);
		}catch{await RevokeQuietly(tokens.RefreshToken);throw;}
	}

	/// <summary>
	/// Failures are ignored, and the five-second limit keeps revocation from stalling the gate.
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
		// Outstanding work is cancelled before waiting so the gate frees up sooner.
		_identity.Cancel();_identity.Dispose();_identity=new CancellationTokenSource();
		InvalidateAccess();
		await _gate.WaitAsync(token);
		try
		{
			_lease??=await _store.AcquireLeaseAsync(token);
			var saved=await _store.ReadAsync(token);
			// Clears whatever record is stored, regardless of subject.
			await _store.ClearAsync(token);
			if(saved is not null)await RevokeQuietly(saved.RefreshToken);
		}finally{_gate.Release();}
	}

	public async ValueTask DisposeAsync()
	{
		if(_disposed) return;
		// Marked first so later calls return and Owns fails.
		_disposed=true;_owner.Changed-=OwnerChanged;
		_lifetime.Cancel();_identity.Cancel();InvalidateAccess();
		// No token here: disposal waits for the running operation before releasing the lease and
		// transport.
		await _gate.WaitAsync();
		try
		{
			if(_lease is not null)await _lease.DisposeAsync();
			_transport.Dispose();
		}finally{_gate.Release();_identity.Dispose();_lifetime.Dispose();}
	}
}
