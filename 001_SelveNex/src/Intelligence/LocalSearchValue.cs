/*
 * Pairs a search field with a value; IndexName is the field name, or "header:" plus the lowercased
 * header.
 */
namespace SelveNex.Intelligence;

internal readonly record struct LocalSearchValue(MailSearchField Field, string Value, string? HeaderName = null)
{
    internal string IndexName => HeaderName == null ? Field.ToString() : "header:" + HeaderName.ToLowerInvariant();
}
