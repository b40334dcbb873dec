using System;

namespace SelveNex.Rules;

/// <summary>Stable semantic failures; no raw body or provider contents.</summary>
internal sealed class RuleAuthoringException(string code)
    : Exception("AI rule authoring could not finish.")
{
    /// <summary>
    /// Callers branch on this code; the message stays the same for every code.
    /// </summary>
    internal string Code { get; } = code;
}
