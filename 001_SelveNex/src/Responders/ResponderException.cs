/*
 * Pairs an invalid-operation error message with a machine-readable code.
 */
namespace SelveNex.Responders;

internal sealed class ResponderException(string code, string message) : InvalidOperationException(message)
{
    internal string Code { get; } = code;
}
