/*
 * Defines per-mailbox apply run states, a queued rule-action job and a record summarising one rule
 * run over a folder.
 */
namespace SelveNex.Rules;

internal enum MailboxApplyRunState
{
    Ready,
    Draining,
    Conflict
}

/// <summary>
/// A new job starts Pending with Attempts 0 and Version 1, and is tied to a folder by UidValidity
/// and UidNext.
/// </summary>
internal sealed record MailRuleJob(
    Guid Id,
    Guid RuleId,
    long RuleRevision,
    Guid MailboxId,
    Guid ConnectionId,
    string Folder,
    uint UidValidity,
    uint UidNext,
    uint[] Uids,
    MailRuleAction Action,
    DateTimeOffset DueAt,
    MailRuleJobState State = MailRuleJobState.Pending,
    int Attempts = 0,
    string? LastIssue = null,
    long Version = 1);

internal sealed record MailRuleActivity(
    Guid Id,
    Guid RuleId,
    string RuleName,
    string Folder,
    DateTimeOffset At,
    string Outcome,
    int Completed,
    int Skipped,
    int Total,
    string? Issue = null);
