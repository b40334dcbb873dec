/*
 * Reports a delivery attempt's outcome, receipt and message, with an optional outgoing message id.
 */
namespace SelveNex.Responders;

internal sealed record ResponderDeliveryResult(
    ResponderDeliveryOutcome Outcome,
    string Receipt,
    string Message,
    string? OutgoingMessageId = null);
