/*
 * Declares the state enums for knowledge documents, responders, conversations and reply jobs, and
 * the ports for delivering replies, generating drafts and driving the responder workspace.
 * IResponderWorkspace is the wide surface: it is asynchronously disposable, raises Changed, and
 * gives every method a token that defaults to none. The delivery and generator ports have one or
 * two methods each and require an explicit token.
 */
namespace SelveNex.Responders;

enum KnowledgeDocumentState
{
	Ready,
	NeedsAttention
}

enum ResponderMode
{
	SavedResponse,
	PrepareDrafts,
	SendAutomatically
}

enum ResponderConversationState
{
	Active,
	Paused,
	Resolved,
	NeedsAttention
}

enum ResponderSkipReason
{
	/// <summary>
	/// None is value zero, so default(ResponderSkipReason) and any field that is never assigned
	/// yield None.
	/// </summary>
	None,
	InitialSelection,
	MessagePolicy
}

enum ResponderJobState
{
	/// <summary>
	/// Generating is value zero, so a job state field that is never assigned reads as Generating.
	/// </summary>
	Generating,
	AwaitingReview,
	Ready,
	Sending,
	Sent,
	Uncertain,
	Cancelled,
	NeedsAttention,
	Skipped
}

enum ResponderGenerationOutcome
{
	Draft,
	NeedsReview,
	Resolved
}

enum ResponderDeliveryOutcome
{
	Accepted,
	Rejected,
	Uncertain,
	Deferred
}

interface IResponderDelivery
{
	Task<ResponderDeliveryResult> SendAsync(ResponderDeliveryRequest request, CancellationToken token);
}

/// <summary>
/// Implementations must be released with await using or DisposeAsync, because the interface extends
/// IAsyncDisposable.
/// </summary>
interface IResponderWorkspace : IAsyncDisposable
{
	/// <summary>
	/// The event is nullable, so raising it needs a null check when no handler is attached.
	/// </summary>
	event EventHandler? Changed;

	Task<ResponderSnapshot> SnapshotAsync(CancellationToken token = default);
	Task<KnowledgeProfile> SaveProfileAsync(KnowledgeProfile profile, CancellationToken token = default);
	Task<KnowledgeProfile> AddDocumentAsync(Guid profileId, string path, CancellationToken token = default);
	Task<KnowledgeProfile> RemoveDocumentAsync(Guid profileId, Guid documentId, CancellationToken token = default);
	Task<ResponderGenerationResult> TestQuestionAsync(Guid profileId, string question, bool authorizeContentProcessing, CancellationToken token = default);
	Task<ResponderDefinition> SaveResponderAsync(ResponderDefinition responder, CancellationToken token = default);
	Task<ResponderActivationRule> SaveActivationRuleAsync(ResponderActivationRule rule, CancellationToken token = default);
	/// <summary>
	/// expectedRevision comes after the token, so a caller that sets it must also pass a token or
	/// use a named argument.
	/// </summary>
	Task RecordActivationRuleFailureAsync(Guid ruleId, string code, CancellationToken token = default, long? expectedRevision = null);
	/// <summary>
	/// Besides the rule id and activation, this takes the triggering message's folder and its
	/// unsigned epoch and uid.
	/// </summary>
	Task<ResponderConversation> ActivateFromRuleAsync(Guid ruleId, ResponderActivation activation, string folder, uint epoch, uint uid, CancellationToken token = default);
	Task<ResponderConversation> ActivateAsync(ResponderActivation activation, CancellationToken token = default);
	Task<ResponderConversation> RenewConversationAsync(Guid conversationId, bool authorizeContentProcessing, string expectedOwnerSubject, CancellationToken token = default);
	Task<ResponderConversation> RegisterContextAsync(ResponderActivation activation, CancellationToken token = default);
	Task ObserveAsync(Guid conversationId, ResponderMessage[] messages, CancellationToken token = default);
	Task ObserveIncomingAsync(Guid mailboxId, Guid connectionId, ResponderMessage message, CancellationToken token = default);
	Task UpdateContextAsync(Guid conversationId, string notes, Guid[] relatedConversationIds, CancellationToken token = default);
	Task LinkWorkAsync(Guid conversationId, ResponderWorkBinding binding, CancellationToken token = default);
	/// <summary>
	/// expectedOrigin follows the token as well, so it is usually passed by name.
	/// </summary>
	Task ObserveWorkSnapshotAsync(Guid conversationId, StatusEndpointSnapshot snapshot, CancellationToken token = default, string? expectedOrigin = null);
	Task SetConversationStateAsync(Guid conversationId, ResponderConversationState state, CancellationToken token = default);
	/// <summary>
	/// The job is nullable, so callers must handle a generation that produces no job.
	/// </summary>
	Task<ResponderReplyJob?> GenerateAsync(Guid conversationId, CancellationToken token = default);
	Task EditDraftAsync(Guid jobId, string draft, CancellationToken token = default);
	Task ApproveAsync(Guid jobId, CancellationToken token = default);
	Task SendAsync(Guid jobId, CancellationToken token = default);
	Task CancelAsync(Guid jobId, CancellationToken token = default);
	Task PauseAllAsync(CancellationToken token = default);
	Task ProcessDueAsync(CancellationToken token = default);
	Task<ResponderGeneratorCapability> CapabilityAsync(CancellationToken token = default);
}

/// <summary>
/// Unlike the workspace methods, both methods here take a token with no default.
/// </summary>
interface IResponderReplyGenerator
{
	Task<ResponderGeneratorCapability> GetCapabilityAsync(CancellationToken token);
	Task<ResponderGenerationResult> GenerateAsync(ResponderGenerationRequest request, CancellationToken token);
}
