/*
 * Defines the message list's selectable columns and turns a stored layout of two comma-separated
 * key strings into a normalized one. Normalize keeps only known keys and appends any missing
 * columns to the order. It falls back to the default visible set when no text column would be
 * shown.
 */
using SelveNex.Providers;

namespace SelveNex.Workspace;

public sealed record MailMessageColumnLayout(string Order, string Visible);

internal sealed record MailMessageColumnOption(
    string Key, string Label, bool Text = true);

internal static class MailMessageColumns
{
    internal static readonly MailMessageColumnOption[] Options =
    [
        new("flag", "Flag", false),
        new("attachment", "Attachments", false),
        new("from", "From"),
        new("subject", "Subject"),
        new("received", "Received"),
        new("size", "Size"),
        new("categories", "Categories"),
        new("from-address", "Sender email"),
        new("to", "To"),
        new("cc", "Cc"),
        new("sent", "Sent"),
        new("mailbox", "Mailbox"),
        new("folder", "Folder"),
        new("read", "Read status")
    ];

    /// <summary>
    /// When real is true the categories column is left out.
    /// </summary>
    internal static IEnumerable<MailMessageColumnOption> Available(
        bool real) => Options.Where(
            o => !real || o.Key != "categories");
    /// <summary>
    /// Null or input over 2048 characters yields no keys; entries are trimmed, empties dropped and
    /// duplicates removed, so " from, ,from,to" gives from,to.
    /// </summary>
    internal static string[] Keys(string? value) =>
        value is null || value.Length > 2048
            ? []
            : [..value.Split(',',
                StringSplitOptions.TrimEntries
                | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.Ordinal)];
    internal static MailMessageColumnLayout Normalize(
        MailMessageColumnLayout? layout,
        bool real)
    {
        var all = Available(real).ToArray();
        var keys = all.Select(o => o.Key).ToHashSet(StringComparer.Ordinal);
        var order = Keys(layout?.Order).Where(keys.Contains)
            .Concat(all.Select(o => o.Key)).Distinct(StringComparer.Ordinal)
            .ToArray();
        // With real the list lacks categories, so six options end at size; without real, seven end
        // at categories, giving the same first six either way.
        var defaultVisible = all.Take(real ? 6 : 7).Select(o => o.Key)
            .ToArray();
        // An explicit layout with an empty Visible string shows nothing at this point, which the
        // check below then replaces.
        var visible = layout is null ? defaultVisible
            : Keys(layout.Visible).Where(keys.Contains).ToArray();
        // Flag and attachment are not text columns, so a visible set of just "flag" reverts to the
        // default.
        if (!all.Any(o => o.Text && visible.Contains(o.Key))) visible =
            defaultVisible;
        return new(String.Join(',', order), String.Join(',', visible));
    }
}
