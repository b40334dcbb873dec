/*
 * Pairs a search field with the value to match.
 */
namespace SelveNex.Intelligence;

internal sealed record MailSearchFilter(MailSearchField Field, string Value);
