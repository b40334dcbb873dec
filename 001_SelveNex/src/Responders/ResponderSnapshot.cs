/*
 * Groups one revision number with arrays of profiles, responders, conversations, jobs and
 * activity; activation rules default to null.
 */
namespace SelveNex.Responders;

internal sealed record ResponderSnapshot(
    long Revision,
    KnowledgeProfile[] Profiles,
    ResponderDefinition[] Responders,
    ResponderConversation[] Conversations,
    ResponderReplyJob[] Jobs,
    ResponderActivity[] Activity,
    ResponderActivationRule[]? ActivationRules = null);
