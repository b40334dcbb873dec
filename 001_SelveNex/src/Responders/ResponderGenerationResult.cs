/*
 * Positional record carrying an outcome with its draft, explanation and source strings.
 */
namespace SelveNex.Responders;

internal sealed record ResponderGenerationResult(
    ResponderGenerationOutcome Outcome,
    string Draft,
    string Explanation,
    string[] Sources);
