/*
 * Keeps mail-rule jobs, per-rule and total pending counters, and a capped activity log in the
 * provider_items table, each scoped to one mailbox and keyed under its connection prefix. Every
 * public method runs in a single SQLite transaction that first checks the mailbox profile is
 * active and commits only after a last cancellation check, so a cancelled call leaves nothing
 * written. Callers queue jobs against an exact rule revision, poll due jobs, move each from
 * Pending to Running, and then retry or finish it. Finishing with NeedsAttention pauses the rule
 * and cancels its other jobs, and each job removal also lowers both pending counters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
	/// <summary>
	/// Deletes a rule only if its stored revision still equals expectedRevision, then cancels its
	/// jobs in the same transaction so no job outlives its rule.
	/// </summary>
	internal Task DeleteRuleAsync(ProviderMailbox box,Guid ruleId,long expectedRevision,
		CancellationToken token)=>Run(connection=>
	{
		using var transaction=connection.BeginTransaction();
		RequireActiveProfile(connection,transaction,box);
		var rule=Get<Rules.MailRule>(connection,transaction,RuleKind,Key(box.Id),RuleKey(box,ruleId));
		if (rule is null||rule.Revision!=expectedRevision)
			throw new ProviderMailboxException("rule_changed");
		DeleteRuleItem(connection,transaction,RuleKind,box,RuleKey(box,ruleId));
		CancelRuleJobs(connection,transaction,box,ruleId,rule.Name,"Rule removed");
		token.ThrowIfCancellationRequested();transaction.Commit();return true;
	},token);

	internal Task QueueRuleJobsAsync(ProviderMailbox box,Rules.MailRule rule,
		IReadOnlyList<Rules.MailRuleJob> jobs,CancellationToken token)
	{CheckRuleOwner(box,rule);rule.Validate();
		// Checks the batch before opening a transaction: at most 10000 jobs with distinct ids.
		if (jobs.Count>10000||jobs.Select(value=>value.Id).Distinct().Count()!=jobs.Count)
			throw new ProviderMailboxException("rule_job_limit");
		foreach (var value in jobs)CheckRuleJob(box,value);
		// Each job is copied with a new Uids array, and the copies are checked again because they
		// are what gets stored; later changes to the caller's arrays cannot reach them.
		var copies=jobs.Select(value=>value with{Uids=value.Uids.ToArray()}).ToArray();
		foreach (var copy in copies)
		{CheckRuleJob(box,copy);
			// A new job must carry the rule's id, revision, folder and action, and start as
			// Pending at Version 1 with no attempts.
			if (copy.RuleId!=rule.Id||copy.RuleRevision!=rule.Revision||copy.Folder!=rule.Folder||
					copy.Action!=rule.Action||copy.State!=Rules.MailRuleJobState.Pending||copy.Version!=1||copy.Attempts!=0)
				throw new ProviderMailboxException("invalid_rule_job");
		}
		return Run(connection=>
		{using var transaction=connection.BeginTransaction();
			RequireActiveProfile(connection,transaction,box);
			// The stored rule must still equal the caller's and be enabled; otherwise the jobs
			// would be tied to a stale or paused rule.
			if (Get<Rules.MailRule>(connection,transaction,RuleKind,Key(box.Id),RuleKey(box,rule.Id))!=rule||!rule.Enabled)
				throw new ProviderMailboxException("rule_changed");
			// Reading up to 10001 rows is enough to tell whether the 10000 limit is already
			// passed.
			var current=ReadRuleItems<Rules.MailRuleJob>(connection,transaction,RuleJobKind,box,10001);
			if (current.Count+copies.Length>10000)throw new ProviderMailboxException("rule_job_limit");
			var ids=current.Select(value=>value.Id).ToHashSet();
			foreach (var value in copies)
			{
				// A new id matching a stored job, or an id seen earlier in this batch, aborts the
				// whole batch.
				if (!ids.Add(value.Id))throw new ProviderMailboxException("rule_job_conflict");
				Put(connection,transaction,RuleJobKind,Key(box.Id),RuleJobKey(box,value),value);
			}
			ChangePendingRules(connection,transaction,box,rule.Id,copies.Length);
			token.ThrowIfCancellationRequested();transaction.Commit();return true;
		},token);
	}

	internal Task<IReadOnlyList<Rules.MailRuleJob>> DueRuleJobsAsync(ProviderMailbox box,
		DateTimeOffset now,CancellationToken token)=>RunRead(connection=>
	{
		using var transaction=connection.BeginTransaction(deferred:true);
		RequireActiveProfile(connection,transaction,box);
		// Keys are scanned from the connection prefix up to now's ticks as 19 zero-padded digits
		// plus "/~". For example, 638000000000000000 ticks becomes "0638000000000000000", so text
		// order matches number order. At most 32 rows come back, in key order.
		var owner=Key(box.ConnectionId)+"/";
		var end=owner+now.UtcTicks.ToString("D19",CultureInfo.InvariantCulture)+"/~";
		using var command=Command(connection,transaction,
			"SELECT item_key,protected_value FROM provider_items WHERE kind=$k AND owner=$o " +
			"AND item_key>=$s AND item_key<$e ORDER BY item_key LIMIT 32;",
			("$k",RuleJobKind),("$o",Key(box.Id)),("$s",owner),("$e",end));
		using var reader=command.ExecuteReader();
		var values=new List<Rules.MailRuleJob>();
		while (reader.Read())
		{
			var value=Decode<Rules.MailRuleJob>((byte[])reader.GetValue(1),RuleJobKind,Key(box.Id),reader.GetString(0));
			CheckRuleJob(box,value);
			// Each row's key is rebuilt from the decoded job, and a job due after now is treated
			// as corruption.
			if (RuleJobKey(box,value)!=reader.GetString(0)||value.DueAt>now)
				throw new ProviderMailboxException("catalog_corrupt");
			values.Add(value);
		}
		return (IReadOnlyList<Rules.MailRuleJob>)values;
	},token,foreground:false);

	internal Task<Rules.MailRuleJob?> StartRuleJobAsync(ProviderMailbox box,
		Rules.MailRuleJob expected,CancellationToken token)=>Run<Rules.MailRuleJob?>(connection=>
	{
		using var transaction=connection.BeginTransaction();
		RequireActiveProfile(connection,transaction,box);
		CheckRuleJob(box,expected);
		var current=Get<Rules.MailRuleJob>(connection,transaction,RuleJobKind,Key(box.Id),RuleJobKey(box,expected));
		// A job that is already gone yields null, not an error.
		if (current is null)return null;
		RequireSameRuleJob(current,expected);
		var rule=Get<Rules.MailRule>(connection,transaction,RuleKind,Key(box.Id),RuleKey(box,current.RuleId));
		// If the rule was removed, disabled or revised, the job is dropped and logged as Cancelled
		// with all its uids skipped, and null is returned.
		if (rule is null||!rule.Enabled||rule.Revision!=current.RuleRevision)
		{
			DeleteRuleItem(connection,transaction,RuleJobKind,box,RuleJobKey(box,current));
			ChangePendingRules(connection,transaction,box,current.RuleId,-1);
			AddRuleActivity(connection,transaction,box,new Rules.MailRuleActivity(current.Id,current.RuleId,
				rule?.Name??"Removed rule",current.Folder,DateTimeOffset.UtcNow,"Cancelled",0,current.Uids.Length,
				current.Uids.Length,"Rule changed"));
			token.ThrowIfCancellationRequested();transaction.Commit();return null;
		}
		// A job already Running is returned unchanged, and no attempt is counted.
		if (current.State==Rules.MailRuleJobState.Running)return current;
		if (current.Version==long.MaxValue||current.Attempts==int.MaxValue)
			throw new ProviderMailboxException("invalid_rule_job");
		// Start bumps Version, so a caller still holding the Pending snapshot fails
		// RequireSameRuleJob later.
		var running=current with{State=Rules.MailRuleJobState.Running,Attempts=current.Attempts+1,Version=current.Version+1};
		Put(connection,transaction,RuleJobKind,Key(box.Id),RuleJobKey(box,running),running);
		token.ThrowIfCancellationRequested();transaction.Commit();return running;
	},token);

	internal Task<Rules.MailRuleJob> RetryRuleJobAsync(ProviderMailbox box,Rules.MailRuleJob expected,
		DateTimeOffset dueAt,string? issue,CancellationToken token)=>Run(connection=>
	{
		using var transaction=connection.BeginTransaction();
		RequireActiveProfile(connection,transaction,box);
		CheckRuleJob(box,expected);
		var current=Get<Rules.MailRuleJob>(connection,transaction,RuleJobKind,Key(box.Id),RuleJobKey(box,expected))??
			throw new ProviderMailboxException("rule_job_changed");
		RequireSameRuleJob(current,expected);
		if (current.Version==long.MaxValue)throw new ProviderMailboxException("invalid_rule_job");
		// Attempts are kept; only state, due time, issue and version change, and CheckRuleJob then
		// rejects a default dueAt or a bad issue.
		var next=current with{State=Rules.MailRuleJobState.Pending,DueAt=dueAt,LastIssue=issue,Version=current.Version+1};
		CheckRuleJob(box,next);
		// The old row is deleted by its own key before the new one is written, so a key built from
		// the changed job leaves no stale row behind.
		DeleteRuleItem(connection,transaction,RuleJobKind,box,RuleJobKey(box,current));
		Put(connection,transaction,RuleJobKind,Key(box.Id),RuleJobKey(box,next),next);
		token.ThrowIfCancellationRequested();transaction.Commit();return next;
	},token);

	internal Task FinishRuleJobAsync(ProviderMailbox box,Rules.MailRuleJob expected,string outcome,int completed,
		int skipped,string? issue,CancellationToken token)=>Run(connection=>
	{
		using var transaction=connection.BeginTransaction();
		RequireActiveProfile(connection,transaction,box);
		CheckRuleJob(box,expected);
		var current=Get<Rules.MailRuleJob>(connection,transaction,RuleJobKind,Key(box.Id),RuleJobKey(box,expected));
		if (current is null)return false;
		RequireSameRuleJob(current,expected);
		// Counts must fit the job's uids, and Completed must account for all of them. With 5 uids,
		// Completed with 3+2 passes and 3+1 fails, while NeedsAttention with 3+1 passes.
		if (outcome is not("Completed" or "NeedsAttention" or "Cancelled")||completed<0||skipped<0||
				completed+skipped>current.Uids.Length||(outcome=="Completed"&&completed+skipped!=current.Uids.Length)||
				issue?.Length>120||issue?.Any(char.IsControl)==true)
			throw new ProviderMailboxException("invalid_rule_activity");
		var rule=Get<Rules.MailRule>(connection,transaction,RuleKind,Key(box.Id),RuleKey(box,current.RuleId));
		// The rule may already be gone, so the activity falls back to the name "Removed rule".
		AddRuleActivity(connection,transaction,box,new Rules.MailRuleActivity(current.Id,current.RuleId,rule?.Name??"Removed rule",
			current.Folder,DateTimeOffset.UtcNow,outcome,completed,skipped,current.Uids.Length,issue));
		// The finished job is deleted before CancelRuleJobs runs, so it is not counted or logged a
		// second time.
		DeleteRuleItem(connection,transaction,RuleJobKind,box,RuleJobKey(box,current));
		ChangePendingRules(connection,transaction,box,current.RuleId,-1);
		// NeedsAttention pauses the rule only if it is still enabled at the job's revision.
		// Raising the revision makes callers holding the old rule fail their equality checks, and
		// the rule's other jobs are cancelled.
		if (outcome=="NeedsAttention"&&rule is{Enabled:true}&&rule.Revision==current.RuleRevision)
		{
			if (rule.Revision==long.MaxValue)throw new ProviderMailboxException("invalid_rule");
			Put(connection,transaction,RuleKind,Key(box.Id),RuleKey(box,rule.Id),
				rule with{Enabled=false,Revision=rule.Revision+1});
			CancelRuleJobs(connection,transaction,box,rule.Id,rule.Name,"Rule paused: "+(issue??"needs_attention"));
		}
		token.ThrowIfCancellationRequested();transaction.Commit();return true;
	},token);

	internal Task<IReadOnlyList<Rules.MailRuleActivity>> RuleActivityAsync(
		ProviderMailbox box,CancellationToken token)=>RunRead(connection=>
	{
		using var transaction=connection.BeginTransaction(deferred:true);
		RequireActiveProfile(connection,transaction,box);
		// Returns up to 200 activities, newest first, because activity keys start with the time in
		// ticks.
		return (IReadOnlyList<Rules.MailRuleActivity>)ReadRuleItems<Rules.MailRuleActivity>(connection,transaction,RuleActivityKind,box,200,descending:true);
	},token,foreground:false);

	internal Task<bool> HasPendingRuleJobsAsync(ProviderMailbox box,Guid ruleId,
		CancellationToken token)=>RunRead(connection=>
	{
		using var transaction=connection.BeginTransaction(deferred:true);
		RequireActiveProfile(connection,transaction,box);
		// Reads the per-rule counter kept by ChangePendingRules, not the job rows themselves.
		return PendingRuleCount(connection,transaction,box,RuleKey(box,ruleId))>0;
	},token,foreground:false);

	internal Task<int> RulePendingCountAsync(ProviderMailbox box,CancellationToken token)=>RunRead(connection=>
	{
		using var transaction=connection.BeginTransaction(deferred:true);
		RequireActiveProfile(connection,transaction,box);
		// The "/total" key holds the counter for all rules on this mailbox's connection.
		return PendingRuleCount(connection,transaction,box,Key(box.ConnectionId)+"/total");
	},token,foreground:false);

	internal Task RecordRuleActivityAsync(ProviderMailbox box,Rules.MailRule rule,string outcome,int count,
		string? issue,CancellationToken token)=>Run(connection=>
	{
		using var transaction=connection.BeginTransaction();
		RequireActiveProfile(connection,transaction,box);
		CheckRuleOwner(box,rule);rule.Validate();
		if (Get<Rules.MailRule>(connection,transaction,RuleKind,Key(box.Id),RuleKey(box,rule.Id))!=rule)
			throw new ProviderMailboxException("rule_changed");
		// Unlike Finish, this also accepts Waiting and Skipped and allows counts up to 1000000.
		if (outcome is not("Waiting" or "NeedsAttention" or "Skipped" or "Completed" or "Cancelled")||
				count is<0 or>1000000||issue?.Length>120||issue?.Any(char.IsControl)==true)
			throw new ProviderMailboxException("invalid_rule_activity");
		// A fresh id is used because no job is involved. Completed puts count into Completed,
		// Skipped or Cancelled put it into Skipped, and every outcome uses it as Total; Skipped
		// with 7 gives 0, 7 and 7.
		AddRuleActivity(connection,transaction,box,new Rules.MailRuleActivity(Guid.NewGuid(),rule.Id,rule.Name,
			rule.Folder,DateTimeOffset.UtcNow,outcome,outcome=="Completed"?count:0,
			outcome is "Skipped" or "Cancelled"?count:0,count,issue));
		token.ThrowIfCancellationRequested();transaction.Commit();return true;
	},token);

	/// <summary>
	/// Reads items of one kind in this mailbox's partition whose keys fall between the connection
	/// prefix and prefix+"~". It checks that each decoded value agrees with its key and throws
	/// catalog_corrupt on any mismatch.
	/// </summary>
	private List<T> ReadRuleItems<T>(SqliteConnection connection,SqliteTransaction transaction,string kind,
		ProviderMailbox box,int limit,bool descending=false)
	{
		var owner=Key(box.ConnectionId)+"/";
		using var command=Command(connection,transaction,
			"SELECT item_key,protected_value FROM provider_items WHERE kind=$k AND owner=$o AND item_key>=$s " +
			"AND item_key<$e ORDER BY item_key "+(descending?"DESC":"ASC")+" LIMIT $limit;",
			("$k",kind),("$o",Key(box.Id)),("$s",owner),("$e",owner+"~"),("$limit",limit));
		using var reader=command.ExecuteReader();
		var values=new List<T>();
		while (reader.Read())
		{
			var itemKey=reader.GetString(0);
			var value=Decode<T>((byte[])reader.GetValue(1),kind,Key(box.Id),itemKey);
			var valid=value switch
			{
				Rules.MailRule rule=>itemKey==RuleKey(box,rule.Id),
				Rules.MailRuleJob job=>itemKey==RuleJobKey(box,job),
				Rules.MailRuleActivity activity=>itemKey==owner+activity.At.UtcTicks.ToString("D19",CultureInfo.InvariantCulture)+
					"/"+Key(activity.Id)&&activity.RuleId!=Guid.Empty&&activity.Completed>=0&&activity.Skipped>=0&&
					activity.Total>=0&&activity.Completed+activity.Skipped<=activity.Total,
				_=>true};
			if (!valid)throw new ProviderMailboxException("catalog_corrupt");
			values.Add(value);
		}
		return values;
	}

	static void CheckRuleOwner(ProviderMailbox box,Rules.MailRule rule)
	{if (rule.MailboxId!=box.Id||rule.ConnectionId!=box.ConnectionId)
		throw new ProviderMailboxException("rule_identity_conflict");}

	/// <summary>
	/// Job invariants: non-empty ids, revision and version at least 1, the matching mailbox and
	/// connection, a non-blank folder of up to 2048 characters with no control characters, nonzero
	/// UidValidity, 1 to 500 distinct nonzero uids, defined enums, a set DueAt, and an issue of up
	/// to 120 characters. When UidNext is nonzero every uid must sit below it: with UidNext 100, 99
	/// passes and 100 fails.
	/// </summary>
	static void CheckRuleJob(ProviderMailbox box,Rules.MailRuleJob job)
	{if (job.Id==Guid.Empty||job.RuleId==Guid.Empty||job.RuleRevision<1||job.MailboxId!=box.Id||
			job.ConnectionId!=box.ConnectionId||string.IsNullOrWhiteSpace(job.Folder)||job.Folder.Length>2048||
			job.Folder.Any(char.IsControl)||job.UidValidity==0||job.Uids is null or{Length:<1 or>500}||
			job.Uids.Any(uid=>uid==0||job.UidNext!=0&&uid>=job.UidNext)||job.Uids.Distinct().Count()!=job.Uids.Length||
			!Enum.IsDefined(job.Action)||!Enum.IsDefined(job.State)||job.DueAt==default||
			job.Attempts<0||job.Version<1||job.LastIssue?.Length>120||job.LastIssue?.Any(char.IsControl)==true)
		throw new ProviderMailboxException("invalid_rule_job");}

	static void RequireSameRuleJob(Rules.MailRuleJob current,Rules.MailRuleJob expected)
	{if (current with{Uids=expected.Uids}!=expected||!current.Uids.AsSpan().SequenceEqual(expected.Uids))
		throw new ProviderMailboxException("rule_job_changed");}

	static void DeleteRuleItem(SqliteConnection connection,SqliteTransaction transaction,string kind,
		ProviderMailbox box,string key)
	{
		using var command=Command(connection,transaction,"DELETE FROM provider_items WHERE kind=$k AND owner=$o AND item_key=$key;",
			("$k",kind),("$o",Key(box.Id)),("$key",key));
		// A delete that hits no row is not treated as an error.
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Each matching job is deleted and logged as Cancelled with all its uids skipped. The counters
	/// then drop by the number of matches in a single step.
	/// </summary>
	void CancelRuleJobs(SqliteConnection connection,SqliteTransaction transaction,ProviderMailbox box,
		Guid ruleId,string name,string reason)
	{
		var jobs=ReadRuleItems<Rules.MailRuleJob>(connection,transaction,RuleJobKind,box,10001);
		if (jobs.Count>10000)throw new ProviderMailboxException("rule_job_limit");
		var matching=jobs.Where(value=>value.RuleId==ruleId).ToArray();
		foreach (var value in matching)
		{CheckRuleJob(box,value);DeleteRuleItem(connection,transaction,RuleJobKind,box,RuleJobKey(box,value));
			AddRuleActivity(connection,transaction,box,new Rules.MailRuleActivity(value.Id,value.RuleId,name,
				value.Folder,DateTimeOffset.UtcNow,"Cancelled",0,value.Uids.Length,value.Uids.Length,reason));
		}
		ChangePendingRules(connection,transaction,box,ruleId,-matching.Length);
	}

	int PendingRuleCount(SqliteConnection connection,SqliteTransaction transaction,ProviderMailbox box,string key)
	{
		var count=Get<int>(connection,transaction,RulePendingKind,Key(box.Id),key);
		// Counters outside 0 to 10000 are taken as corruption.
		if (count<0||count>10000)throw new ProviderMailboxException("catalog_corrupt");
		return count;
	}

	void ChangePendingRules(SqliteConnection connection,SqliteTransaction transaction,ProviderMailbox box,
		Guid ruleId,int difference)
	{
		// A zero difference writes nothing.
		if (difference==0)return;
		// The per-rule counter and the connection total always move together. If the total is 9998
		// and 3 are added, it would reach 10001, so the call throws and the transaction is never
		// committed.
		foreach (var key in new[]{RuleKey(box,ruleId),Key(box.ConnectionId)+"/total"})
		{
			var value=PendingRuleCount(connection,transaction,box,key)+difference;
			if (value<0||value>10000)throw new ProviderMailboxException("catalog_corrupt");
			Put(connection,transaction,RulePendingKind,Key(box.Id),key,value);
		}
	}

	void AddRuleActivity(SqliteConnection connection,SqliteTransaction transaction,ProviderMailbox box,
		Rules.MailRuleActivity activity)
	{
		var owner=Key(box.ConnectionId)+"/";
		// The key puts the 19-digit UTC ticks before the id, so activities sort by time and two
		// activities written at the same tick stay distinct.
		var key=owner+activity.At.UtcTicks.ToString("D19",CultureInfo.InvariantCulture)+"/"+Key(activity.Id);
		Put(connection,transaction,RuleActivityKind,Key(box.Id),key,activity);
		// After each insert the log is trimmed to the newest 200 entries. LIMIT -1 means no limit
		// in SQLite, so every row past offset 200 in descending order is deleted; with 201 entries
		// the oldest goes.
		using var command=Command(connection,transaction,
			"DELETE FROM provider_items WHERE kind=$k AND owner=$o AND item_key IN (" +
			"SELECT item_key FROM provider_items WHERE kind=$k AND owner=$o AND item_key>=$s AND item_key<$e " +
			"ORDER BY item_key DESC LIMIT -1 OFFSET 200);",("$k",RuleActivityKind),("$o",Key(box.Id)),
			("$s",owner),("$e",owner+"~"));
		command.ExecuteNonQuery();
	}
}
