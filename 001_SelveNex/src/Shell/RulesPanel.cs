/*
 * Wraps mail rules and rule run records in display records that turn their fields into text for a
 * rules list and an activity log.
 */
using SelveNex.Rules;

namespace SelveNex.Shell;

internal sealed record RuleListItem(MailRule Rule)
{
    public string Name => Rule.Name;
    public string Folder => Rule.Folder;
    public string State => Rule.Enabled ? "Enabled" : "Disabled";
    public string AutomationLabel => $"{Name}. Folder: {Folder}. {State}.";

    /// <summary>
    /// Anything that shows the item through ToString gets the full label, e.g. "Archive. Folder:
    /// Inbox. Enabled."
    /// </summary>
    public override string ToString() => AutomationLabel;
}

internal sealed record RuleActivityItem(MailRuleActivity Activity)
{
    public string Heading => Activity.RuleName + " · " + Activity.Outcome;
    /// <summary>
    /// The issue segment is appended only when Issue is non-null.
    /// </summary>
    public string Detail => $"{Activity.Folder} · {Activity.At.ToLocalTime():g} · {Activity.Completed:N0} completed, {Activity.Skipped:N0} skipped of {Activity.Total:N0}" + (Activity.Issue is null ? "" : " · " + RulesPanel.IssueText(Activity.Issue));
}
