/*
 * Defines the records exchanged when a mail rule is edited from a prompt: a draft of a rule's
 * editable fields, a request carrying it, and a response that may hold a proposed draft.
 */
using System;
using System.Collections.Generic;

namespace SelveNex.Rules;

internal sealed record RuleAuthoringDraft(string Name, string Folder, MailRuleTrigger Trigger, MailRuleAction Action, bool Enabled, int DelayMinutes, string FromContains, string SubjectContains)
{
    internal static RuleAuthoringDraft FromRule(MailRule rule) => new(rule.Name, rule.Folder, rule.Trigger, rule.Action, rule.Enabled, rule.DelayMinutes, rule.FromContains, rule.SubjectContains);

    /// <summary>
    /// The with-copy keeps any MailRule fields the draft lacks from original.
    /// </summary>
    internal MailRule ToRule(MailRule original) => original with { Name = Name, Folder = Folder, Trigger = Trigger, Action = Action, Enabled = Enabled, DelayMinutes = DelayMinutes, FromContains = FromContains, SubjectContains = SubjectContains };
}

internal sealed record RuleAuthoringRequest(Guid SessionId, Guid DraftId, long EditRevision, string Prompt, RuleAuthoringDraft Draft, IReadOnlyList<string> Folders);

/// <summary>
/// Carries the request's session, draft and revision identifiers alongside the outcome.
/// </summary>
internal sealed record RuleAuthoringResponse(Guid SessionId, Guid DraftId, long EditRevision, RuleAuthoringOutcome Status, RuleAuthoringDraft? Proposal, string? Message);
