/*
 * Declares mail rule triggers, actions and job states, the access and outcome values of rule
 * authoring, and the service port that reports capability and answers proposal requests.
 */
namespace SelveNex.Rules;

enum MailRuleTrigger
{
	AfterVisitAndLeave,

	KeepMatchingRead
}

enum RuleAuthoringAccess
{
	Available,
	SignInRequired,
	SubscriptionRequired,
	Unavailable
}

enum RuleAuthoringOutcome
{
	Proposal,
	Clarification,
	Refused
}

enum MailRuleAction
{
	MarkRead,

	MarkUnread
}

enum MailRuleJobState
{
	Pending,
	Running
}

interface IRuleAuthoringService
{
	Task<RuleAuthoringCapability> GetCapabilityAsync(CancellationToken token);
	Task<RuleAuthoringResponse> ProposeAsync(RuleAuthoringRequest request, CancellationToken token);
}
