/*
 * Pairs a rule-authoring access level with an accompanying message.
 */
namespace SelveNex.Rules;

internal sealed record RuleAuthoringCapability(
    RuleAuthoringAccess Access,
    string Message);
