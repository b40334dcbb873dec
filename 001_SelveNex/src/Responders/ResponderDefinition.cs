/*
 * Immutable record of a responder's settings, which links to a knowledge profile by Id and gives
 * defaults for limits, timing and enablement.
 */
namespace SelveNex.Responders;

internal sealed record ResponderDefinition(
    Guid Id,
    long Revision,
    string Name,
    Guid KnowledgeProfileId,
    string Instructions,
    ResponderMode Mode,
    string SavedResponse = "",
    bool Enabled = true,
    int MaximumReplies = 5,
    int ExpiryDays = 7,
    int CooldownMinutes = 0,
    int DelaySeconds = 30,
    int DailyLimit = 100);
