namespace SelveNex.Providers
{
    // Formats "name · address"; a name is shown only when it does not
    // restate the address.
    internal static class MailboxLabel
    {
        internal static string Format(string name, string address)
            => !string.IsNullOrWhiteSpace(name)
                && !string.Equals(name.Trim(), address.Trim(),
                StringComparison.OrdinalIgnoreCase)
                ? name + " · " + address
                : address;
    }
}
