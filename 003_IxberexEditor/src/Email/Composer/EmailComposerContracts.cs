/*
 * Validates each kind of composer string before it becomes a header, body, identifier or
 * attachment field, and gates HTML bodies before they can be edited. The guard methods follow one
 * pattern: reject null, reject ill-formed UTF-16 through EnsureUnicode, enforce a length cap,
 * apply an allowlist or blocklist, then return the value, sometimes normalized. HtmlBodyText
 * chains BodyText into EmailComposerHtmlPolicy.IsSafe. IsSafe runs cheap string scans first and
 * only then parses with AngleSharp and walks the elements. Invalid input throws an
 * ArgumentException or a subclass of it carrying the caller's parameter name; the HTML gate
 * instead returns false with a reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using MimeKit;

namespace Ixberex.Editor.Email.Composer;

internal static class EmailComposerGuard
{
    /// <summary>Fail-fast UTF-8. .NET's normal UTF-8 encoding silently replaces bad scalars.</summary>
    private static readonly UTF8Encoding StrictUtf8
        = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Checks a single-line value such as a subject and returns it unchanged, not trimmed; callers
    /// that need trimming do it afterwards, as MailboxAddress does.
    /// </summary>
    public static string HeaderText(
        string? value,
        string parameterName,
        int maximumCharacters,
        bool allowEmpty = false)
    {
        ArgumentNullException.ThrowIfNull(value, parameterName);
        // The Unicode check runs before the length check, so a lone surrogate is reported as
        // ill-formed even in an over-long value. Length counts UTF-16 code units, not user-visible
        // characters.
        EnsureUnicode(value, parameterName);
        // With allowEmpty false, whitespace-only input such as "   " is rejected; with true, even
        // "" passes.
        if (!allowEmpty && string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("The value cannot be empty.", parameterName);
        if (value.Length > maximumCharacters)
            throw new ArgumentOutOfRangeException(
                parameterName,
                $"The value exceeds {maximumCharacters:N0} characters.");
        // char.IsControl covers CR, LF and tab, so any line break is refused. U+FFFD marks text
        // that already lost data in decoding. The listed code points are Unicode bidirectional
        // marks, embeddings, overrides and isolates, which can make a value display in a different
        // order than it is stored.
        if (value.Any(character =>
            char.IsControl(character) ||
            character == '\uFFFD' ||
            character is '\u061C' or '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069')))
            throw new ArgumentException(
                "Header-like values cannot contain control or bidirectional-override characters.",
                parameterName);
        return value;
    }

    /// <summary>
    /// Same pattern as HeaderText but multi-line: CR, LF and tab are allowed, and an empty string
    /// passes because nothing tests for emptiness.
    /// </summary>
    public static string BodyText(
        string? value,
        string parameterName,
        int maximumCharacters)
    {
        ArgumentNullException.ThrowIfNull(value, parameterName);
        EnsureUnicode(value, parameterName);
        if (value.Length > maximumCharacters)
            throw new ArgumentOutOfRangeException(
                parameterName,
                $"The value exceeds {maximumCharacters:N0} characters.");
        if (value.Any(character =>
            (char.IsControl(character) && character is not ('\r' or '\n' or '\t')) ||
            character == '\uFFFD'))
            throw new ArgumentException(
                "Body text cannot contain NUL, replacement, or non-whitespace control characters.",
                parameterName);
        return value;
    }

    public static string MailboxAddress(string? value, string parameterName)
    {
        // The 4096 cap and header rules apply before trimming, so surrounding spaces count toward
        // the cap.
        var address = HeaderText(value, parameterName, 4096).Trim();
        var parsed = MimeKit.MailboxAddress.TryParse(address, out var mailbox) && mailbox is not null;
        // The last '@' splits the local part from the domain, and -1 stands for a failed parse.
        // For "a@b" the separator is 1 and the length is 3, so 1 > 0 and 1 < 2 both hold; "@b" and
        // "a@" fail.
        var addressSeparator = parsed ? mailbox!.Address.LastIndexOf('@') : -1;
        if (address.Contains('<') ||
            address.Contains('>') ||
            !parsed ||
            string.IsNullOrWhiteSpace(mailbox!.Address) ||
            addressSeparator <= 0 ||
            addressSeparator >= mailbox.Address.Length - 1)
            throw new ArgumentException(
                "The address must be one complete mailbox address without a display name.",
                parameterName);
        return mailbox.Address;
    }

    /// <summary>
    /// Runs the plain body rules first, so NUL and stray control characters are refused before the
    /// HTML gate sees them. The gate's reason becomes the exception message.
    /// </summary>
    public static string HtmlBodyText(
        string? value,
        string parameterName,
        int maximumCharacters)
    {
        var safeText = BodyText(value, parameterName, maximumCharacters);
        if (!EmailComposerHtmlPolicy.IsSafe(safeText, out var reason))
            throw new ArgumentException(reason, parameterName);
        return safeText;
    }

    /// <summary>
    /// Accepts backend identifiers restricted to the RFC 3986 unreserved characters, so they can
    /// sit in URLs without escaping. No Unicode check is needed because the allowlist is pure
    /// ASCII.
    /// </summary>
    public static string Opaque(
        string? value,
        string parameterName,
        int maximumCharacters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (value.Length > maximumCharacters ||
            value.Any(character => !(char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '_' or '~')))
            throw new ArgumentException(
                "Opaque tokens must use only ASCII letters, digits, dot, dash, underscore, or tilde.",
                parameterName);
        return value;
    }

    /// <summary>
    /// Keeps an attachment name as a display label only. Besides explicit separators and dot names,
    /// the name is refused if Path.GetFileName would return anything else. That catches whatever
    /// the running platform treats as a directory or volume part.
    /// </summary>
    public static string FileName(string? value, string parameterName)
    {
        var safe = HeaderText(value, parameterName, 512);
        if (safe == "." || safe == ".." ||
            safe.Contains('/') ||
            safe.Contains('\\') ||
            !string.Equals(Path.GetFileName(safe), safe, StringComparison.Ordinal))
            throw new ArgumentException(
                "Attachment names must be display names, not filesystem paths.",
                parameterName);
        return safe;
    }

    /// <summary>
    /// Requires exactly one '/' with at least one character on each side. For example, "text/plain"
    /// has its separator at 4 in a 10-character string. Parameters such as "; charset=utf-8" are
    /// refused because ';', '=' and space are outside the allowlist.
    /// </summary>
    public static string ContentType(string? value, string parameterName)
    {
        var safe = HeaderText(value, parameterName, 256);
        var separator = safe.IndexOf('/');
        if (separator <= 0 || separator == safe.Length - 1 ||
            safe.Count(character => character == '/') != 1 ||
            safe.Any(character => !(char.IsAsciiLetterOrDigit(character) ||
                character is '!' or '#' or '$' or '&' or '+' or '-' or '.' or '/' or '^' or '_')))
            throw new ArgumentException(
                "The attachment content type must be one safe type/subtype token.",
                parameterName);
        // Lower-cased so "Text/HTML" and "text/html" compare equal downstream.
        return safe.ToLowerInvariant();
    }

    /// <summary>
    /// Only null means absent; an empty or whitespace string still goes through Sha256 and throws.
    /// </summary>
    public static string? OptionalSha256(string? value, string parameterName)
        => value is null ? null : Sha256(value, parameterName);

    public static string Sha256(string? value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // 64 hex digits encode 32 bytes. Uri.IsHexDigit accepts both cases, and the result is
        // uppercased so equal digests compare as equal strings.
        if (value.Length != 64 || !value.All(Uri.IsHexDigit))
            throw new ArgumentException(
                "The value must be a 64-character SHA-256 hex digest.",
                parameterName);
        return value.ToUpperInvariant();
    }

    /// <summary>
    /// Builds the prefix, "_" and 24 URL-safe characters from 18 random bytes. Eighteen is a
    /// multiple of three, so Base64 yields exactly 24 characters with no padding to trim. The
    /// prefix itself is not checked.
    /// </summary>
    public static string CreateOpaqueId(string prefix)
    {
        Span<byte> random = stackalloc byte[18];
        RandomNumberGenerator.Fill(random);
        return prefix + "_" + ToBase64Url(random);
    }

    /// <summary>
    /// Padding is dropped, '+' becomes '-' and '/' becomes '_', so the output uses only characters
    /// IsBase64UrlCharacter accepts.
    /// </summary>
    public static string ToBase64Url(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    public static bool IsBase64UrlCharacter(char character)
        => char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_';

    public static void EnsureUnicode(string value, string parameterName)
    {
        // Only the byte count is computed and nothing is kept. The strict encoder throws on an
        // unpaired surrogate, and the exception is wrapped so callers see an ArgumentException
        // with the parameter name.
        try { StrictUtf8.GetByteCount(value); }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException(
                "The value contains ill-formed Unicode.",
                parameterName,
                exception);
        }
    }
}

/// <summary>Deterministic, bounded HTML gate. Markup that rendering could resolve remains opaque.</summary>
internal static class EmailComposerHtmlPolicy
{
    /// <summary>
    /// Ancestor depth is counted, so the root html element has depth 0.
    /// </summary>
    private const int MaximumNodes = 100_000;
    private const int MaximumDepth = 256;

    /// <summary>
    /// Matched by local name, ignoring case; these elements can run code, fetch resources, embed
    /// documents or collect input.
    /// </summary>
    private static readonly HashSet<string> ForbiddenElements =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "script", "iframe", "frame", "frameset", "object", "embed", "applet",
            "base", "link", "noscript", "template", "portal", "svg", "math",
            "audio", "video", "source", "track", "canvas", "img", "picture",
            "form", "input", "button", "select", "textarea", "option"
        };

    private static readonly HashSet<string> ResourceAttributes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "src", "srcset", "xlink:href", "action", "formaction", "poster",
            "background", "longdesc", "manifest", "ping", "data"
        };

    private static readonly string[] DangerousCssTokens =
    [
        "url(", "@import", "expression(", "behavior:", "-moz-binding",
        "javascript:", "vbscript:", "data:"
    ];

    /// <summary>
    /// Works in three stages, cheapest first: a NUL scan, then string-level structure checks, then
    /// an AngleSharp parse and a walk of every element. The first failing rule sets reason and
    /// returns false, so reason is empty only on success.
    /// </summary>
    public static bool IsSafe(string html, out string reason)
    {
        ArgumentNullException.ThrowIfNull(html);
        reason = string.Empty;

        if (html.IndexOf('\0') >= 0)
        {
            reason = "The HTML body contains a NUL character.";
            return false;
        }

        // These run on raw text before parsing because AngleSharp repairs broken markup silently,
        // and the repaired tree may not match what the text appears to say.
        if (!HasBalancedExplicitBoundary(html, "html") ||
            !HasBalancedExplicitBoundary(html, "head") ||
            !HasBalancedExplicitBoundary(html, "body") ||
            !HasBalancedComments(html) ||
            !HasSafeLexicalStructure(html))
        {
            reason = "The HTML envelope is structurally ambiguous and remains read-only.";
            return false;
        }

        try
        {
            using var document = new HtmlParser().ParseDocument(html);
            var elementCount = 0;
            // document.All also holds the html, head and body elements the parser creates itself,
            // so they count toward the limits.
            foreach (var element in document.All)
            {
                // GetDepth walks the ancestor chain for each element, so the cost grows with count
                // times depth. The depth test runs only while the count is within bounds.
                if (++elementCount > MaximumNodes || GetDepth(element) > MaximumDepth)
                {
                    reason = "The HTML body exceeds the safe DOM complexity limit.";
                    return false;
                }

                if (ForbiddenElements.Contains(element.LocalName))
                {
                    reason = $"The HTML body contains resource-bearing or active <{element.LocalName}> markup.";
                    return false;
                }

                // Plain <meta charset="utf-8"> passes; any meta carrying http-equiv or content is
                // refused.
                if (element.LocalName.Equals("meta", StringComparison.OrdinalIgnoreCase) &&
                    (element.HasAttribute("http-equiv") || element.HasAttribute("content")))
                {
                    reason = "Active HTTP-equivalent metadata is not editable in an email body.";
                    return false;
                }

                foreach (var attribute in element.Attributes)
                {
                    // Any attribute name starting with "on" is refused, which covers event
                    // handlers, along with a few named attributes and the resource list.
                    if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                        attribute.Name is "srcdoc" or "nonce" or "integrity" or
                            "contenteditable" or "autofocus" ||
                        ResourceAttributes.Contains(attribute.Name))
                    {
                        reason = $"The HTML body contains active or resource-bearing '{attribute.Name}' markup.";
                        return false;
                    }

                    // href is permitted only on <a>, and even there its value must pass
                    // IsSafeLink.
                    if (attribute.Name.Equals("href", StringComparison.OrdinalIgnoreCase) &&
                        !element.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "The HTML body contains an unsupported resource reference.";
                        return false;
                    }

                    if (attribute.Name.Equals("href", StringComparison.OrdinalIgnoreCase) &&
                        !IsSafeLink(attribute.Value))
                    {
                        reason = "The HTML body contains an unsafe link scheme.";
                        return false;
                    }

                    if (attribute.Name.Equals("style", StringComparison.OrdinalIgnoreCase) &&
                        ContainsDangerousCss(attribute.Value))
                    {
                        reason = "The HTML body contains resource-bearing or active inline CSS.";
                        return false;
                    }
                }

                // <style> element text gets the same filter as inline style attributes.
                if (element.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase) &&
                    ContainsDangerousCss(element.TextContent))
                {
                    reason = "The HTML body contains resource-bearing or active CSS.";
                    return false;
                }
            }

            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any parser or traversal exception except running out of memory becomes a refusal
            // instead of reaching the caller.
            reason = "The HTML body could not be parsed into a safe, unambiguous DOM.";
            return false;
        }
    }

    /// <summary>
    /// A substring test with no CSS parsing. "color: red" passes, while "color: rgb(0,0,0)" fails
    /// on '(' and "background-image: none" fails on "image".
    /// </summary>
    private static bool ContainsDangerousCss(string css)
        => css.Contains('\\') ||
            css.Contains('@') ||
            css.Contains('(') ||
            css.Contains("/*", StringComparison.Ordinal) ||
            css.Contains("url", StringComparison.OrdinalIgnoreCase) ||
            css.Contains("image", StringComparison.OrdinalIgnoreCase) ||
            css.Contains("src", StringComparison.OrdinalIgnoreCase) ||
            DangerousCssTokens.Any(token => css.Contains(token, StringComparison.OrdinalIgnoreCase));

    private static int GetDepth(IElement element)
    {
        var depth = 0;
        for (var parent = element.ParentElement; parent is not null; parent = parent.ParentElement)
            depth++;
        return depth;
    }

    /// <summary>
    /// If "&lt;name" occurs anywhere, ignoring case, some "&lt;/name" must occur at or after its
    /// first occurrence. "&lt;body&gt;hi" fails, while text with no "&lt;body" at all passes.
    /// </summary>
    private static bool HasBalancedExplicitBoundary(string html, string name)
    {
        var opening = html.IndexOf("<" + name, StringComparison.OrdinalIgnoreCase);
        return opening < 0 ||
            html.IndexOf("</" + name, opening, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool HasBalancedComments(string html)
    {
        var offset = 0;
        while ((offset = html.IndexOf("<!--", offset, StringComparison.Ordinal)) >= 0)
        {
            // The search starts after the four-character opener, so "<!-->" does not close itself:
            // its "-->" at index 2 lies before 4, and the scan returns false.
            var end = html.IndexOf("-->", offset + 4, StringComparison.Ordinal);
            if (end < 0)
                return false;
            offset = end + 3;
        }

        return true;
    }

    /// <summary>
    /// AngleSharp recovers from malformed markup, but recovery must fail closed.
    /// Every tag must be explicit and delimiter-balanced before the parsed DOM may be trusted.
    /// </summary>
    private static bool HasSafeLexicalStructure(string html)
    {
        // Walks the text one '<' at a time. Text between tags is skipped, so '>' in text is fine,
        // but every '<' must open a comment, DOCTYPE, start tag or end tag.
        for (var index = 0; index < html.Length; index++)
        {
            if (html[index] != '<')
                continue;
            if (html.AsSpan(index).StartsWith("<!--".AsSpan(), StringComparison.Ordinal))
            {
                var end = html.IndexOf("-->", index + 4, StringComparison.Ordinal);
                if (end < 0)
                    return false;
                // end points at the first '-' of "-->"; adding 2 lands on its '>', and the loop
                // increment moves past it.
                index = end + 2;
                continue;
            }

            // A '<' as the last character, a processing instruction "<?" and any "<![" section
            // such as CDATA are refused outright.
            if (index + 1 >= html.Length ||
                html[index + 1] is '?' ||
                html.AsSpan(index).StartsWith("<![".AsSpan(), StringComparison.Ordinal))
                return false;

            var cursor = index + 1;
            if (html[cursor] == '/')
                cursor++;
            else if (html[cursor] == '!')
            {
                // DOCTYPE markup is the only bang declaration this editor accepts.
                if (!html.AsSpan(index).StartsWith("<!DOCTYPE".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return false;
                // cursor + 8 equals index + 9, the first position after "<!DOCTYPE". Everything up
                // to the next '>' is skipped uninspected.
                var closing = html.IndexOf('>', cursor + "!DOCTYPE".Length);
                if (closing < 0)
                    return false;
                index = closing;
                continue;
            }

            // A tag name must start with a letter, ':' or '_'. A literal "a < b" in text therefore
            // fails and must be written as &lt;.
            if (cursor >= html.Length ||
                (!char.IsAsciiLetter(html[cursor]) && html[cursor] is not (':' or '_')))
                return false;

            // Scans to the tag's closing '>'. Inside single or double quotes, '<' and '>' are
            // ordinary, so title="a>b" does not end the tag; outside quotes, another '<' fails.
            var quote = '\0';
            var terminated = false;
            for (; cursor < html.Length; cursor++)
            {
                var character = html[cursor];
                if (quote != '\0')
                {
                    if (character == quote)
                        quote = '\0';
                    continue;
                }

                if (character == '"' || character == '\'')
                    quote = character;
                else if (character == '>')
                {
                    index = cursor;
                    terminated = true;
                    break;
                }
                else if (character == '<')
                    return false;
            }

            // Reaching the end of input without '>', or inside an open quote, fails, so a
            // truncated tag is never left for the parser to repair.
            if (!terminated || quote != '\0')
                return false;
        }

        return true;
    }

    private static bool IsSafeLink(string value)
    {
        var link = value.Trim();
        // Empty links, fragments such as "#top" and links starting with '.' or '/' are accepted
        // without parsing.
        if (link.Length == 0 || link[0] is '#' or '.' or '/')
            return true;
        // A value that is not an absolute URI, such as "docs/page.html", passes only if it has no
        // ':'.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
            return !link.Contains(':', StringComparison.Ordinal);
        return uri.Scheme is "http" or "https" or "mailto";
    }
}
