/*
 * Holds one rule's settings as an immutable record. Validate checks them, and Matches tests a
 * header's folder, source issue and optional sender and subject filters against them.
 */
using System;
using System.Linq;
using SelveNex.Providers;

namespace SelveNex.Rules;

/// <summary>
/// The immutable definition of one user-owned automation.
/// </summary>
internal sealed record MailRule(
    Guid Id,
    long Revision,
    string Name,
    Guid MailboxId,
    Guid ConnectionId,
    string Folder,
    MailRuleTrigger Trigger,
    MailRuleAction Action,
    bool Enabled,
    int DelayMinutes = 0,
    string? FromContains = null,
    string? SubjectContains = null)
{
    internal void Validate()
    {
        // Requires non-empty ids and a revision of at least 0. Name and folder must be non-blank
        // and at most 120 and 2048 characters. Filters must be null or at most 256 characters, and
        // the delay 0 to 10080 minutes, which is one week. Enums must be defined, and
        // KeepMatchingRead only pairs with MarkRead. Any failure throws invalid_rule.
        if (Id == Guid.Empty || MailboxId == Guid.Empty || ConnectionId == Guid.Empty ||
            Revision < 0 || !Text(Name, 120, false) || !Text(Folder, 2048, false) ||
            !Text(FromContains, 256, true) || !Text(SubjectContains, 256, true) ||
            DelayMinutes is < 0 or > 10080 ||
            !Enum.IsDefined(Trigger) || !Enum.IsDefined(Action) ||
            Trigger == MailRuleTrigger.KeepMatchingRead && Action != MailRuleAction.MarkRead)
        {
            throw new ProviderMailboxException("invalid_rule");
        }
    }

    /// <summary>Evaluates scoped metadata only; message content is not observed here.</summary>
    internal bool Matches(ProviderHeader header) =>
        string.Equals(Folder, header.Folder, StringComparison.Ordinal) &&
        header.SourceIssue is null &&
        (string.IsNullOrWhiteSpace(FromContains) ||
         header.Sender.Contains(FromContains, StringComparison.OrdinalIgnoreCase) ||
         header.Address.Contains(FromContains, StringComparison.OrdinalIgnoreCase)) &&
        (string.IsNullOrWhiteSpace(SubjectContains) ||
         header.Subject.Contains(SubjectContains, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null passes only when optional. Otherwise the value must fit the maximum, contain no control
    /// characters and be non-blank unless optional. An optional filter may therefore be blank,
    /// which Matches treats as no filter.
    /// </summary>
    private static bool Text(string? value, int maximum, bool optional) =>
        (optional && value is null) || value is not null &&
        value.Length <= maximum &&
        (optional || !string.IsNullOrWhiteSpace(value)) &&
        !value.Any(char.IsControl);
}
