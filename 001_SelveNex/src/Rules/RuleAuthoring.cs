namespace SelveNex.Rules;

internal enum RuleAuthoringAccess
{
    Supported,
    UnsupportedByServer,
    TemporarilyUnavailable
}

/// <summary>
/// Message carries text for the user alongside the access state.
/// </summary>
internal sealed record RuleAuthoringCapability(
    RuleAuthoringAccess Access,
    string Message);
