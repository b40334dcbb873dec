/*
 * Defines the immutable value types that a draft composer passes around: draft, revision and
 * operation identifiers compared by exact ordinal string equality, recipient tokens with their
 * resolution state, address-book suggestions, sender identities and signatures. Each constructor
 * passes its text through an EmailComposerGuard helper before storing it, so any object that
 * exists has already passed those checks. Recipient tokens never change in place. WithRawText and
 * MarkResolved build a copy that keeps the same TokenId, and FromSuggestion turns a suggestion
 * into a token whose raw text is the suggestion's DisplayText.
 */
using System.Security.Cryptography;
using Ixberex.Documents;

namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// The constructor is private, so a draft ID can only come from Create or from a successful
/// TryParse.
/// </summary>
public sealed class EmailDraftId : IEquatable<EmailDraftId>
{
    private const string Prefix = "draft_";
    /// <summary>
    /// 32 random bytes encode to 43 base64url characters when padding is left off (32 × 4 / 3,
    /// rounded up), which is the suffix length TryParse requires.
    /// </summary>
    private const int RandomByteCount = 32;

    private EmailDraftId(string value) => Value = value;
    public string Value { get; }

    public static EmailDraftId Create()
    {
        // The 32-byte buffer lives on the stack and is filled by the cryptographic random
        // generator, so each new ID carries 256 random bits.
        Span<byte> bytes = stackalloc byte[RandomByteCount];
        RandomNumberGenerator.Fill(bytes);
        return new EmailDraftId(
            Prefix + EmailComposerGuard.ToBase64Url(bytes));
    }

    /// <summary>
    /// This is the throwing form of TryParse, for input that must already be a valid ID.
    /// </summary>
    public static EmailDraftId Parse(string value)
    {
        if (!TryParse(value, out var id))
        {
            throw new FormatException(
                "The draft identifier is not a canonical opaque " +
                "Ixberex draft ID.");
        }

        // The null-forgiving operator holds here because TryParse sets the ID whenever it returns
        // true.
        return id!;
    }

    public static bool TryParse(
        string? value,
        out EmailDraftId? draftId)
    {
        draftId = null;
        // The prefix check is ordinal and case-sensitive, so a null value or a differently cased
        // prefix is rejected.
        if (value is null || !value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var suffix = value.AsSpan(Prefix.Length);
        // Any other length, or any character that IsBase64UrlCharacter rejects, fails the parse.
        // The stored Value keeps the prefix.
        if (suffix.Length != 43 ||
            !suffix.ToString().All(EmailComposerGuard.IsBase64UrlCharacter))
        {
            return false;
        }

        draftId = new EmailDraftId(value);
        return true;
    }

    /// <summary>
    /// Equality and hashing both compare Value ordinally, so IDs that differ only in letter case
    /// are different keys.
    /// </summary>
    public bool Equals(EmailDraftId? other) =>
        other is not null && Value.Equals(other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => Equals(obj as EmailDraftId);
    public override int GetHashCode() =>
        StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;
}

/// <summary>
/// Holds a revision marker supplied by the host. It is stored as EmailComposerGuard.Opaque returns
/// it (called with 512) and compared ordinally.
/// </summary>
public sealed class EmailDraftHostRevision : IEquatable<EmailDraftHostRevision>
{
    public EmailDraftHostRevision(string value) =>
        Value = EmailComposerGuard.Opaque(value, nameof(value), 512);
    public string Value { get; }

    public bool Equals(EmailDraftHostRevision? other) =>
        other is not null && Value.Equals(other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) =>
        Equals(obj as EmailDraftHostRevision);
    public override int GetHashCode() =>
        StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;
}

/// <summary>
/// Create makes a fresh value tagged "operation". Restore rebuilds one from stored text through
/// Opaque (called with 160) and does no shape check like the one EmailDraftId applies.
/// </summary>
public sealed class EmailComposerOperationId : IEquatable<EmailComposerOperationId>
{
    private EmailComposerOperationId(string value) => Value = value;
    public string Value { get; }

    public static EmailComposerOperationId Create() =>
        new(EmailComposerGuard.CreateOpaqueId("operation"));

    public static EmailComposerOperationId Restore(string? value) =>
        new(EmailComposerGuard.Opaque(value, nameof(value), 160));

    public bool Equals(EmailComposerOperationId? other) =>
        other is not null && Value.Equals(other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) =>
        Equals(obj as EmailComposerOperationId);
    public override int GetHashCode() =>
        StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;
}

/// <summary>
/// Represents one recipient entry and how far it has been resolved. Every factory goes through the
/// private constructor, so new, restored and edited tokens get the same validation.
/// </summary>
public sealed class EmailRecipientToken
{
    private EmailRecipientToken(
        string tokenId,
        EmailRecipientField field,
        string rawText,
        EmailRecipientResolution resolution,
        string? suggestionId,
        string? canonicalAddress)
    {
        TokenId = EmailComposerGuard.Opaque(tokenId, nameof(tokenId), 160);
        // Enum.IsDefined rejects integer casts outside the declared members, for example
        // (EmailRecipientField)99.
        if (!Enum.IsDefined(field))
        {
            throw new ArgumentOutOfRangeException(nameof(field));
        }

        if (!Enum.IsDefined(resolution))
        {
            throw new ArgumentOutOfRangeException(nameof(resolution));
        }

        Field = field;
        RawText = EmailComposerGuard.HeaderText(
            rawText,
            nameof(rawText),
            8192,
            true);
        Resolution = resolution;
        // Optional parts stay null and skip validation, so a raw token carries neither a
        // suggestion ID nor a canonical address.
        SuggestionId = suggestionId is null
            ? null
            : EmailComposerGuard.Opaque(suggestionId, nameof(suggestionId), 256);
        CanonicalAddress = canonicalAddress is null
            ? null
            : EmailComposerGuard.HeaderText(
                canonicalAddress,
                nameof(canonicalAddress),
                4096,
                false);
    }

    public string TokenId { get; }
    public EmailRecipientField Field { get; }
    public string RawText { get; }
    public EmailRecipientResolution Resolution { get; }
    public string? SuggestionId { get; }
    public string? CanonicalAddress { get; }

    /// <summary>
    /// Tokens typed by hand get a fresh recipient ID and always start as Unresolved.
    /// </summary>
    public static EmailRecipientToken CreateRaw(
        EmailRecipientField field,
        string rawText) =>
        new(
            EmailComposerGuard.CreateOpaqueId("recipient"),
            field,
            rawText,
            EmailRecipientResolution.Unresolved,
            null,
            null);

    /// <summary>
    /// The suggestion's DisplayText becomes the raw text, and its ID and address are kept as the
    /// suggestion link and the canonical address.
    /// </summary>
    public static EmailRecipientToken FromSuggestion(
        EmailRecipientField field,
        EmailRecipientSuggestion suggestion)
    {
        ArgumentNullException.ThrowIfNull(suggestion);
        return new(
            EmailComposerGuard.CreateOpaqueId("recipient"),
            field,
            suggestion.DisplayText,
            EmailRecipientResolution.Suggested,
            suggestion.SuggestionId,
            suggestion.Address);
    }

    /// <summary>
    /// Rebuilds a token from stored parts, keeping the given ID and resolution as they are.
    /// </summary>
    public static EmailRecipientToken Restore(
        string tokenId,
        EmailRecipientField field,
        string rawText,
        EmailRecipientResolution resolution,
        string? suggestionId = null,
        string? canonicalAddress = null) =>
        new(tokenId, field, rawText, resolution, suggestionId, canonicalAddress);

    /// <summary>
    /// Editing the text keeps TokenId but drops the resolution, the suggestion link and the
    /// canonical address, because those described the old text.
    /// </summary>
    public EmailRecipientToken WithRawText(string rawText) =>
        new(
            TokenId,
            Field,
            rawText,
            EmailRecipientResolution.Unresolved,
            null,
            null);

    /// <summary>
    /// Keeps RawText and SuggestionId and only adds the canonical address, switching the state to
    /// Resolved.
    /// </summary>
    public EmailRecipientToken MarkResolved(string canonicalAddress) =>
        new(
            TokenId,
            Field,
            RawText,
            EmailRecipientResolution.Resolved,
            SuggestionId,
            canonicalAddress);
}

public sealed class EmailRecipientSuggestion
{
    public EmailRecipientSuggestion(
        string suggestionId,
        string? displayName,
        string address,
        string? secondaryText = null)
    {
        SuggestionId = EmailComposerGuard.Opaque(
            suggestionId,
            nameof(suggestionId),
            256);
        DisplayName = EmailComposerGuard.HeaderText(
            displayName,
            nameof(displayName),
            2048,
            true);
        Address = EmailComposerGuard.MailboxAddress(address, nameof(address));
        SecondaryText = secondaryText is null
            ? null
            : EmailComposerGuard.HeaderText(
                secondaryText,
                nameof(secondaryText),
                2048,
                true);
    }

    public string SuggestionId { get; }
    public string DisplayName { get; }
    public string Address { get; }
    public string? SecondaryText { get; }
    /// <summary>
    /// A display name such as "Sales" is followed by the address in angle brackets. An empty or
    /// whitespace-only name yields the bare address.
    /// </summary>
    public string DisplayText =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? Address
            : DisplayName + " <" + Address + ">";
}

/// <summary>
/// Holds a sender identity. IsDefault is only stored, and nothing in this type prevents several
/// identities from being marked default.
/// </summary>
public sealed class EmailComposerIdentity
{
    public EmailComposerIdentity(
        string identityId,
        string? displayName,
        string address,
        bool isDefault = false)
    {
        IdentityId = EmailComposerGuard.Opaque(
            identityId,
            nameof(identityId),
            256);
        DisplayName = EmailComposerGuard.HeaderText(
            displayName,
            nameof(displayName),
            2048,
            true);
        Address = EmailComposerGuard.MailboxAddress(address, nameof(address));
        IsDefault = isDefault;
    }

    public string IdentityId { get; }
    public string DisplayName { get; }
    public string Address { get; }
    public bool IsDefault { get; }
}

/// <summary>
/// Holds a signature with optional HTML and required plain text. Each body goes through its own
/// guard with the same limit.
/// </summary>
public sealed class EmailComposerSignature
{
    public EmailComposerSignature(
        string signatureId,
        string displayName,
        string? html,
        string plainText,
        bool isDefault = false)
    {
        SignatureId = EmailComposerGuard.Opaque(
            signatureId,
            nameof(signatureId),
            256);
        DisplayName = EmailComposerGuard.HeaderText(
            displayName,
            nameof(displayName),
            2048,
            false);
        Html = EmailComposerGuard.HtmlBodyText(
            html,
            nameof(html),
            4194304);
        PlainText = EmailComposerGuard.BodyText(
            plainText,
            nameof(plainText),
            4194304);
        IsDefault = isDefault;
    }

    public string SignatureId { get; }
    public string DisplayName { get; }
    public string? Html { get; }
    public string PlainText { get; }
    public bool IsDefault { get; }
}
