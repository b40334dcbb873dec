/*
 * Turns a retained-mail search request into a list of clauses and tests stored documents against
 * them. Parse splits the free-text phrase into tokens, turns recognised name:value tokens into
 * field clauses through Names and MakeClause, appends the request's structured filters, and
 * rejects an empty date range. CandidateTerms and CandidateFolderTerms derive index terms from the
 * clauses and folder scope. Match then checks a document against the folder scope and every clause
 * in turn, returning null on the first failure or a summary of what matched. The Needs and
 * Requires properties report, from clause fields alone, which document parts the clauses involve.
 */
using System.Globalization;
using SelveNex.LocalStore;

namespace SelveNex.Intelligence;
internal sealed class LocalSearchQuery
{
    /// <summary>
    /// Holds the folder scope with ordinal comparison; null means no scope, so every folder is
    /// accepted.
    /// </summary>
    readonly HashSet<string> _folders;
    LocalSearchQuery(IReadOnlyList<LocalSearchClause> clauses, string[] folders)
    {
        Clauses = clauses;
        // A null or empty folder array leaves the scope null rather than an empty set, so an empty
        // list never excludes everything.
        _folders = folders is { Length: > 0 } ? folders.ToHashSet(StringComparer.Ordinal) : null;
    }
    internal bool HasFolderScope => _folders is not null;
    internal bool IncludesFolder(string path) => _folders is null || _folders.Contains(path);
    /// <summary>
    /// Applies normalize to both sides for every scoped folder on each call, so the cost grows with
    /// the scope size.
    /// </summary>
    internal bool ContainsFolder(string path, Func<string, string> normalize) => _folders is null || _folders.Any(f => normalize(f) == normalize(path));
    internal IReadOnlyList<LocalSearchClause> Clauses { get; }
    internal bool TargetsTrash =>
        Clauses.Any(c => c.Field == MailSearchField.Folder && IsTrash(c.Value));
    /// <summary>
    /// A free-text clause counts when its text is a substring of "unread" or "unflagged", so
    /// "read", "flag" or "un" all qualify.
    /// </summary>
    internal bool TracksReadOrFlag =>
        Clauses.Any(c => c.Field is MailSearchField.ReadState or MailSearchField.FlagState
            || (c.Field is null && ("unread".Contains(c.Value, StringComparison.OrdinalIgnoreCase)
               || "unflagged".Contains(c.Value, StringComparison.OrdinalIgnoreCase))));
    /// <summary>
    /// The pattern requires a non-null field, so free-text clauses never make this true.
    /// </summary>
    internal bool RequiresOriginal => Clauses.Any(c => c.Field is MailSearchField
        and (MailSearchField.Body or MailSearchField.AttachmentName or MailSearchField.Bcc
        or MailSearchField.ReplyTo or MailSearchField.AttachmentPresence or MailSearchField.AttachmentType
        or MailSearchField.AttachmentExtension or MailSearchField.AttachmentText
        or MailSearchField.MessageId or MailSearchField.InReplyTo or MailSearchField.References
        or MailSearchField.ReturnPath or MailSearchField.Header or MailSearchField.Category
        or MailSearchField.AttachmentSize));
    /// <summary>
    /// Every free-text clause needs the body, as does exists:body.
    /// </summary>
    internal bool NeedsBody => Clauses.Any(c => c.Field is null or MailSearchField.Body
        || c is { Field: MailSearchField.Exists } && c.Value == "body");
    internal bool NeedsAttachmentText => Clauses.Any(c => c.Field is null or MailSearchField.AttachmentText
        || c is { Field: MailSearchField.Exists } && c.Value == "attachment");
    internal bool NeedsMimeHeaders => Clauses.Any(c => c.Field is null or MailSearchField.From or MailSearchField.To
        or MailSearchField.Correspondent or MailSearchField.Cc or MailSearchField.Bcc or MailSearchField.ReplyTo
        or MailSearchField.SentDate or MailSearchField.MessageId or MailSearchField.InReplyTo
        or MailSearchField.References or MailSearchField.ReturnPath or MailSearchField.Header
        or MailSearchField.Size or MailSearchField.Larger or MailSearchField.Smaller
        or MailSearchField.Exists);

    /// <summary>
    /// Clauses keep their order: phrase tokens first, then filters. Limits are checked before any
    /// parsing, so an oversized request fails without partial work.
    /// </summary>
    internal static LocalSearchQuery Parse(RetainedSearchRequest request)
    {
        if (request.Phrase is null || request.Phrase.Length > 512 || request.Filters is null || request.Filters.Length > 12)
            throw new ArgumentException("Use up to 12 filters and a search of at most 512 characters.");
        var clauses = new List<LocalSearchClause>();
        foreach (var token in ReadTokens(request.Phrase))
        {
            // Colon > 0 requires a non-empty name, so ":x" stays free text. The text after the
            // colon may be empty; MakeClause or the is: switch then rejects it.
            if (token.Colon > 0 && token.Value[..token.Colon] is { } name
                && token.Value[(token.Colon + 1)..] is { } text)
            {
                if (name.Equals("is", StringComparison.OrdinalIgnoreCase))
                {
                    // "is" has no entry in Names, so it is handled here and never reaches
                    // MakeClause.
                    clauses.Add(text.ToLowerInvariant() switch
                    {
                        "read" or "unread" => new(MailSearchField.ReadState, text.ToLowerInvariant()),
                        "flagged" or "unflagged" => new(MailSearchField.FlagState, text.ToLowerInvariant()),
                        _ => throw new ArgumentException("Use is:read, is:unread, is:flagged, or is:unflagged.")
                    });
                    continue;
                }
                // An unknown name such as "foo:bar" falls through and the whole token, colon
                // included, becomes free text.
                if (Names.TryGetValue(name, out var field))
                {
                    clauses.Add(MakeClause(field, text));
                    continue;
                }
            }
            if (token.Value.Length != 0)
                clauses.Add(new(null, token.Value));
        }
        foreach (var filter in request.Filters)
        {
            // Enum.IsDefined also rejects numeric values cast to the enum that have no named
            // member.
            if (filter is null || !Enum.IsDefined(filter.Field))
                throw new ArgumentException("Unknown search field.");
            clauses.Add(MakeClause(filter.Field, filter.Value));
        }
        // The effective range is the latest After and the earliest Before; with neither present
        // the defaults make the check pass. Because Before is exclusive, equal After and Before
        // values leave nothing and are rejected.
        var after = clauses.Where(c => c.Field == MailSearchField.After).Select(c => RetainedSearchRequest.Date(c.Value)).DefaultIfEmpty(long.MinValue).Max();
        var before = clauses.Where(c => c.Field == MailSearchField.Before).Select(c => RetainedSearchRequest.Date(c.Value)).DefaultIfEmpty(long.MaxValue).Min();
        if (after >= before) throw new ArgumentException("Before must be later than After. Dates use UTC; Before is exclusive.");
        return new(clauses, request.FolderPaths);
    }
    /// <summary>
    /// Whitespace outside quotes ends a token; quote marks are dropped and \" yields a literal
    /// quote. For subject:"weekly report" the token is "subject:weekly report" with Colon 7.
    /// </summary>
    static IEnumerable<Token> ReadTokens(string input)
    {
        var word = new System.Text.StringBuilder();
        var quoted = false;
        int colon = -1;
        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            // A backslash not followed by a quote falls to the last branch and is kept as is.
            if (c == '\\' && i + 1 < input.Length && input[i + 1] == '"') { word.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (!quoted && char.IsWhiteSpace(c))
            {
                // Tokens are yielded lazily, so Parse may already have handled earlier tokens when
                // an unclosed quote throws at the end.
                if (word.Length > 0) yield return new(word.ToString(), colon);
                word.Clear(); colon = -1;
            }
            else
            {
                // Only the first unquoted colon is recorded, so "header:a=b:c" splits at "header".
                if (!quoted && c == ':' && colon < 0) colon = word.Length;
                word.Append(c);
            }
        }
        if (quoted) throw new ArgumentException("Close the quotation mark to search for an exact phrase.");
        if (word.Length > 0) yield return new(word.ToString(), colon);
    }
    /// <summary>
    /// Emptiness and the 512 limit are checked before trimming, so surrounding whitespace counts
    /// toward the limit.
    /// </summary>
    static LocalSearchClause MakeClause(MailSearchField field, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512)
            throw new ArgumentException("Each search field needs a value of at most 512 characters.");
        value = value.Trim();
        switch (field)
        {
            case MailSearchField.Header:
                var split = value.IndexOf('=');
                // Rejects a missing '=', an empty name (split 0) or an empty value (split at the
                // end). "List-Id=news" gives value "news" and header name "list-id".
                if (split < 1 || split == value.Length - 1 || !IsHeaderName(value[..split]))
                    throw new ArgumentException("Use header:Name=value to search a MIME header.");
                return new(field, value[(split + 1)..], value[..split].ToLowerInvariant());
            case MailSearchField.Exists:
                // The name is lowercased so NeedsBody and NeedsAttachmentText can compare with
                // "body" and "attachment" exactly.
                if (!IsHeaderName(value)) throw new ArgumentException("Use a field or MIME header name with exists:.");
                value = value.ToLowerInvariant();
                break;
            // Dates are parsed only to validate them; the trimmed text is kept, and ValueMatches
            // later uses it as a prefix for sent and received dates.
            case MailSearchField.After or MailSearchField.Before
                or MailSearchField.SentDate or MailSearchField.ReceivedDate:
                RetainedSearchRequest.Date(value); break;
            case MailSearchField.Size or MailSearchField.Larger or MailSearchField.Smaller
                or MailSearchField.AttachmentSize:
                value = Bytes(value).ToString(CultureInfo.InvariantCulture); break;
            case MailSearchField.ReadState or MailSearchField.FlagState or MailSearchField.AttachmentPresence:
                value = value.ToLowerInvariant();
                if (field == MailSearchField.ReadState && value is not ("read" or "unread")
                    || field == MailSearchField.FlagState && value is not ("flagged" or "unflagged")
                    || field == MailSearchField.AttachmentPresence && value is not ("attachment" or "none"))
                    throw new ArgumentException("Use read/unread, flagged/unflagged, or attachment/none for the selected field.");
                break;
            case MailSearchField.AttachmentExtension:
                // ".pdf" and "pdf" give the same clause; a value made only of dots is rejected.
                value = value.TrimStart('.');
                if (value.Length == 0) throw new ArgumentException("Enter a file extension.");
                break;
        }
        return new(field, value);
    }
    /// <summary>
    /// Allows 1 to 128 printable ASCII characters other than ':' and '=', which the
    /// header:Name=value and name:value syntax use as separators.
    /// </summary>
    static bool IsHeaderName(string name) =>
        name is { Length: > 0 and <= 128 } && name.All(c => c is >= '!' and <= '~' && c is not (':' or '='));
    /// <summary>
    /// Reads a leading run of digits and dots as a decimal, then the rest as a unit, ignoring case
    /// and spaces. "1.5KB" gives 1500, "1.5B" fails as a fractional byte, and a missing number
    /// fails TryParse.
    /// </summary>
    static long Bytes(string text)
    {
        var digits = 0;
        while (digits < text.Length && (char.IsAsciiDigit(text[digits]) || text[digits] == '.')) digits++;
        if (!decimal.TryParse(text.AsSpan(0, digits), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var amount))
            throw new ArgumentException("Use a size such as 500B, 25KB, 5MB or 5MiB.");
        var factor = text[digits..].Trim().ToUpperInvariant() switch
        {
            "B" or "" => 1m,
            "KB" => 1000m, "MB" => 1000m * 1000, "GB" => 1000m * 1000 * 1000,
            "KIB" => 1024m, "MIB" => 1024m * 1024, "GIB" => 1024m * 1024 * 1024,
            _ => throw new ArgumentException("Use B, KB, MB, GB, KiB, MiB or GiB.")
        };
        // The division check runs before multiplying, so a huge amount throws ArgumentException
        // instead of overflowing.
        if (amount > long.MaxValue / factor || decimal.Truncate(amount * factor) != amount * factor)
            throw new ArgumentException("The size must be a whole number of bytes in range.");
        return (long)(amount * factor);
    }

    /// <summary>
    /// Scopes of more than 12 folders give no folder terms at all.
    /// </summary>
    internal IReadOnlyList<LocalIndexTerm> CandidateFolderTerms() =>
        _folders is { Count: <= 12 } ? [.. _folders.Select(path => new LocalIndexTerm(path, ["Folder"]))] : Array.Empty<LocalIndexTerm>();
    /// <summary>
    /// Builds one term per clause that the index can look up by text. Free text that is part of a
    /// mutable label, such as "junk" or "read", is skipped, as are range, state, folder and exists
    /// clauses, which Match tests instead.
    /// </summary>
    internal IReadOnlyList<LocalIndexTerm> CandidateTerms()
    {
        var terms = new List<LocalIndexTerm>();
        foreach (var clause in Clauses)
        {
            if (clause.Field is null && MutableLabels.Any(label => label.Contains(clause.Value, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (clause.Field is MailSearchField.After or MailSearchField.Before
                or MailSearchField.Folder or MailSearchField.Mailbox
                or MailSearchField.ReadState or MailSearchField.FlagState
                or MailSearchField.Larger or MailSearchField.Smaller or MailSearchField.Size
                or MailSearchField.Exists or MailSearchField.AttachmentSize)
                continue;
            // Correspondent expands to every participant role, a header clause targets "header:"
            // plus its lowercased name, and free text passes a null field list.
            string[] fields = clause.Field switch
            {
                MailSearchField.Correspondent => [.. Participants.Select(role => role.ToString())],
                MailSearchField.Header => ["header:" + clause.HeaderName],
                null => null!,
                _ => [clause.Field.Value.ToString()]
            };
            terms.Add(new(clause.Value, fields));
        }
        return terms;
    }

    /// <summary>
    /// Returns null when the document fails, otherwise labels joined by "; ". Every clause must
    /// match, and the folder scope is checked before any clause.
    /// </summary>
    internal string? Match(LocalSearchDocument doc, CancellationToken token = default)
    {
        if (_folders is not null && !doc.Fields.Any(field => field.Field == MailSearchField.Folder && _folders.Contains(field.Value)))
            return null;
        // With no clauses, any document inside the scope matches with a fixed label.
        if (Clauses.Count == 0) return _folders is null ? "All retained messages" : "Selected folder";
        var matched = new List<string>();
        foreach (var clause in Clauses)
        {
            // Cancellation is checked once per clause, not per document field.
            token.ThrowIfCancellationRequested();
            if (clause.Field is MailSearchField.After or MailSearchField.Before)
            {
                // A document without a received time fails every date clause.
                if (doc.ReceivedAt is not { } received) return null;
                var boundary = clause.DateBoundary;
                // After is inclusive and Before exclusive: a message received exactly at the
                // Before boundary is rejected.
                if (clause.Field == MailSearchField.After ? received.ToUnixTimeMilliseconds() < boundary : received.ToUnixTimeMilliseconds() >= boundary) return null;
            }
            else if (clause.Field is MailSearchField.Larger or MailSearchField.Smaller or MailSearchField.Size)
            {
                if (doc.Size is not { } size) return null;
                var boundary = clause.SizeBoundary;
                // Larger and Smaller are strict, Size is exact; a 1000-byte message fails
                // larger:1000 and smaller:1000 but passes size:1000.
                if (clause.Field == MailSearchField.Larger ? size <= boundary : clause.Field == MailSearchField.Smaller ? size >= boundary : size != boundary) return null;
            }
            else if (clause.Field == MailSearchField.Exists)
            {
                // The value is mapped through Names, so exists:subject accepts any Subject field;
                // otherwise it must equal a header name, ignoring case.
                if (!doc.Fields.Any(v => Names.GetValueOrDefault(clause.Value, MailSearchField.Exists) == v.Field
                    || string.Equals(v.HeaderName, clause.Value, StringComparison.OrdinalIgnoreCase)))
                    return null;
            }
            else
            {
                var matchedAny = false;
                foreach (var value in doc.Fields)
                {
                    if (!FieldMatches(value, clause) || !ValueMatches(value.Value, clause)) continue;
                    matchedAny = true;
                    // A filter clause stops at its first hit; free text keeps scanning so every
                    // field it appears in gets a label.
                    if (clause.Field is not null) break;
                    var label = value.Field == MailSearchField.AttachmentName ? "Filename"
                        : value.Field == MailSearchField.Header ? "MIME header" : value.Field.ToString();
                    // Free-text labels name the matching field kind, such as "Subject phrase", and
                    // each is added once.
                    if (!matched.Contains(label + " phrase", StringComparer.Ordinal)) matched.Add(label + " phrase");
                }
                if (!matchedAny) return null;
            }
            if (clause.Field is not null)
            {
                // Header filters are labelled by header name, such as "list-id filter"; others by
                // field, such as "From filter".
                var label = clause.Field == MailSearchField.Header ? clause.HeaderName! + " filter"
                    : clause.Field + " filter";
                if (!matched.Contains(label, StringComparer.Ordinal)) matched.Add(label);
            }
        }
        return string.Join("; ", matched);
    }

    /// <summary>
    /// Free text matches any field; Correspondent matches any participant role; header clauses
    /// compare header names ignoring case.
    /// </summary>
    static bool FieldMatches(LocalSearchValue value, LocalSearchClause clause) => clause.Field switch
    {
        null => true,
        MailSearchField.Correspondent => Array.IndexOf(Participants, value.Field) >= 0,
        MailSearchField.Header => value.HeaderName?.Equals(clause.HeaderName, StringComparison.OrdinalIgnoreCase) ?? false,
        _ => value.Field == clause.Field
    };

    /// <summary>
    /// Keys ignore case, and reply-to is reachable through both "replyto" and "reply-to".
    /// </summary>
    static readonly Dictionary<string, MailSearchField> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["from"] = MailSearchField.From, ["to"] = MailSearchField.To,
        ["cc"] = MailSearchField.Cc, ["bcc"] = MailSearchField.Bcc,
        ["correspondent"] = MailSearchField.Correspondent, ["subject"] = MailSearchField.Subject,
        ["body"] = MailSearchField.Body, ["filename"] = MailSearchField.AttachmentName,
        ["after"] = MailSearchField.After, ["before"] = MailSearchField.Before,
        ["replyto"] = MailSearchField.ReplyTo, ["reply-to"] = MailSearchField.ReplyTo,
        ["folder"] = MailSearchField.Folder, ["mailbox"] = MailSearchField.Mailbox,
        ["sent"] = MailSearchField.SentDate, ["received"] = MailSearchField.ReceivedDate,
        ["has"] = MailSearchField.AttachmentPresence, ["type"] = MailSearchField.AttachmentType,
        ["ext"] = MailSearchField.AttachmentExtension, ["attachment"] = MailSearchField.AttachmentText,
        ["message-id"] = MailSearchField.MessageId, ["in-reply-to"] = MailSearchField.InReplyTo,
        ["references"] = MailSearchField.References, ["return-path"] = MailSearchField.ReturnPath,
        ["header"] = MailSearchField.Header, ["size"] = MailSearchField.Size,
        ["larger"] = MailSearchField.Larger, ["smaller"] = MailSearchField.Smaller,
        ["exists"] = MailSearchField.Exists, ["category"] = MailSearchField.Category,
        ["attachment-size"] = MailSearchField.AttachmentSize
    };
    /// <summary>
    /// Compared with Contains ignoring case, so a free-text value that is any part of one of these
    /// labels produces no index term.
    /// </summary>
    static readonly string[] MutableLabels =
        ["unread", "read", "unflagged", "flagged", "Deleted", "Archive", "Junk", "Trash", "Deleted Items", "Deleted Messages", "Bin"];
    static readonly MailSearchField[] Participants =
        [MailSearchField.From, MailSearchField.To, MailSearchField.Cc, MailSearchField.Bcc,
            MailSearchField.ReplyTo];
    /// <summary>
    /// Folder values are tested for "Deleted" here and otherwise passed to LooksLikeDeletedFolder.
    /// </summary>
    internal static bool IsTrash(string value) => value.Equals("Deleted", StringComparison.OrdinalIgnoreCase) || Providers.MailFolderPresentation.LooksLikeDeletedFolder(value);
    /// <summary>
    /// The order of checks matters: the trash alias wins over exact folder comparison, dates
    /// compare by prefix, fixed-value fields compare whole values, and other text is a substring
    /// unless the clause is an address.
    /// </summary>
    static bool ValueMatches(string value, LocalSearchClause clause)
    {
        // A trash-like name without a path separator matches any folder IsTrash accepts; with a
        // separator it must equal the path.
        if (clause.Field == MailSearchField.Folder && IsTrash(clause.Value)
            && clause.Value.IndexOfAny(['/', '\\']) < 0)
            return IsTrash(value);
        if (clause.Field is MailSearchField.SentDate or MailSearchField.ReceivedDate)
            return value.StartsWith(clause.Value, StringComparison.Ordinal);
        if (clause.Field is MailSearchField.Folder or MailSearchField.Mailbox
            or MailSearchField.ReadState or MailSearchField.FlagState
            or MailSearchField.AttachmentPresence or MailSearchField.AttachmentType
            or MailSearchField.AttachmentExtension or MailSearchField.AttachmentSize)
            return value.Equals(clause.Value, StringComparison.OrdinalIgnoreCase);
        if (!clause.IsAddress)
            return value.Contains(clause.Value, StringComparison.OrdinalIgnoreCase);
        for (var offset = 0; offset < value.Length;)
        {
            var index = value.IndexOf(clause.Value, offset, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return false;
            var end = index + clause.Value.Length;
            var before = index > 0 && (char.IsLetterOrDigit(value[index - 1])
                || ".!#$%&'*+-/=?^_`{|}~@".Contains(value[index - 1]));
            var after = end < value.Length
                && (char.IsLetterOrDigit(value[end]) || value[end] is '-' or '@' or '_'
                || value[end] == '.' && end + 1 < value.Length && char.IsLetterOrDigit(value[end + 1]));
            if (!before && !after) return true;
            // The search resumes after the rejected occurrence.
            offset = end;
        }
        return false;
    }
    /// <summary>
    /// Colon is the index of the first unquoted colon in Value, or -1 when there is none.
    /// </summary>
    readonly record struct Token(string Value, int Colon);
}
