/*
 * Positional record holding a context document's name, its text and a Sha256 string.
 */
namespace SelveNex.Responders;

internal sealed record ResponderContextDocument(string Name, string Text, string Sha256);
