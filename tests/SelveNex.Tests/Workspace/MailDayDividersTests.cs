using SelveNex.Workspace;

namespace SelveNex.Tests.Workspace;

public sealed class MailDayDividersTests
{
    private static MailMessageItem Row(DateTimeOffset? received) =>
        new("Ann", "ann@example.com", "Subject", "", "", "1 KB", "", "", ReceivedAt: received);

    [Fact]
    public void FirstRowOfEachDayCarriesTheDividerAndRowsCountTheDividersAbove()
    {
        var now = new DateTimeOffset(2026, 3, 12, 15, 0, 0, TimeSpan.Zero);
        var rows = new[]
        {
            Row(now.AddHours(-1)), Row(now.AddHours(-3)),
            Row(now.AddDays(-1)), Row(now.AddDays(-30)), Row(null),
        };

        MailDayDividers.Update(rows, true, now);

        Assert.Equal([true, false, true, true, true], rows.Select(r => r.HasDayDivider));
        Assert.Equal([0, 1, 1, 2, 3], rows.Select(r => r.DayDividersBefore));
        Assert.Equal("Today", rows[0].DayDividerText);
        Assert.Equal("", rows[1].DayDividerText);
        Assert.Equal("Yesterday", rows[2].DayDividerText);
        Assert.Equal("Date unknown", rows[4].DayDividerText);

        // Another sort order turns them off again.
        MailDayDividers.Update(rows, false, now);
        Assert.All(rows, r => Assert.False(r.HasDayDivider));
        Assert.All(rows, r => Assert.Equal(0, r.DayDividersBefore));
    }
}
