/*
 * Record reporting availability and a message; the verified owner subject defaults to null.
 */
namespace SelveNex.Responders;

internal sealed record ResponderGeneratorCapability(
    bool Available,
    string Message,
    string? VerifiedOwnerSubject = null);
