using System.Globalization;

namespace SelveNex.Workspace;

/// <summary>
/// Marks where the received day changes in a list ordered by received time: the first row of each
/// day carries a divider ("Today", "Yesterday", the weekday within the last week, else the date),
/// and every row counts the dividers above it, so the table can add their height to its offsets.
/// </summary>
internal static class MailDayDividers
{
    internal static void Update(IEnumerable<MailMessageItem> items, bool enabled, DateTimeOffset now)
    {
        var today = DateOnly.FromDateTime(now.DateTime);
        var before = 0;
        string? previous = null;
        var first = true;
        foreach (var item in items)
        {
            if (!enabled)
            {
                item.HasDayDivider = false;
                item.DayDividersBefore = 0;
                item.DayDividerText = "";
                continue;
            }
            var label = Label(item.ReceivedAt, now.Offset, today);
            var divider = first || label != previous;
            item.DayDividersBefore = before;
            item.HasDayDivider = divider;
            item.DayDividerText = divider ? label : "";
            if (divider) before++;
            previous = label;
            first = false;
        }
    }

    /// <summary>The divider text of a received time, seen from the local day "today".</summary>
    internal static string Label(DateTimeOffset? received, TimeSpan offset, DateOnly today)
    {
        if (received is not { } value) return "Date unknown";
        var day = DateOnly.FromDateTime(value.ToOffset(offset).DateTime);
        var days = today.DayNumber - day.DayNumber;
        return days switch
        {
            0 => "Today",
            1 => "Yesterday",
            > 1 and < 7 => day.ToString("dddd", CultureInfo.CurrentCulture),
            _ => day.ToString("D", CultureInfo.CurrentCulture),
        };
    }
}
