namespace SelveNex.Accounts;

using System;

/// <summary>Verified Mail rule-authoring authority. It is deliberately distinct from
/// reading, database export, and response execution.</summary>
internal sealed class MailRulesAccess
{
	/// <summary>
	/// Holds the grant for rule authoring only. Revoked is signalled when the issuing session
	/// invalidates this access.
	/// </summary>
	public MailRulesAccess(string subject,string token,DateTimeOffset expiresAt,
		Guid sessionId,System.Threading.CancellationToken revoked)
	{
		Subject=subject;Token=token;ExpiresAt=expiresAt;SessionId=sessionId;Revoked=revoked;
	}
	public string Subject{get;}
	public string Token{get;}
	public DateTimeOffset ExpiresAt{get;}
	public Guid SessionId{get;}
	public System.Threading.CancellationToken Revoked{get;}
	public string Scope=>"mail/rules.author";
	/// <summary>
	/// Leaves the token out, so logging or display of this object does not show it.
	/// </summary>
	public override string ToString()=>
		"Verified Mail rule-authoring access (redacted)";
}
