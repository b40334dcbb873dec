/*
 * Decides whether a draft reuses private note wording. Both texts become uppercase
 * letter-and-digit words. A note line triggers review when the whole line of 8+ characters appears
 * in the draft as a word run, when any of its words of 8+ characters containing a digit appears,
 * or when any five-word span of 20+ characters matches one of the draft's five-word spans.
 */
namespace SelveNex.Responders;

internal static class PrivateNoteReview
{
    internal const string Reason = "This draft contains wording from private notes. Review it before sending.";
    internal static bool Required(string? notes, string draft)
    {
        if (string.IsNullOrWhiteSpace(notes) || string.IsNullOrWhiteSpace(draft)) return false;
        var values = Words(draft); var body = " " + string.Join(' ', values) + " ";
        var rsvpSpans = new HashSet<string>(StringComparer.Ordinal);
        // A draft of fewer than five words gives an empty set, so the span test never fires.
        for (var start = 0; start + 5 <= values.Length; start++) rsvpSpans.Add(string.Join(" ", values, start, 5));
        foreach (var line in notes.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var words = Words(line); if (words.Length == 0) continue;
            var note = string.Join(' ', words);
            // Space padding keeps matches on word boundaries: "ORDER 42" does not match inside
            // "BORDER 421".
            if (note.Length >= 8 && body.Contains(" " + note + " ", StringComparison.Ordinal)) return true;
            foreach (var value in words.Where(value => value.Length >= 8 && value.Any(char.IsDigit)))
                if (body.Contains(" " + value + " ", StringComparison.Ordinal)) return true;
            for (var start = 0; start + 5 <= words.Length; start++)
            {
                var span = string.Join(" ", words, start, 5);
                if (span.Length >= 20 && rsvpSpans.Contains(span)) return true;
            }
        }
        return false;
    }
    private static string[] Words(string value)
    {
        var clean = new System.Text.StringBuilder(value.Length);
        // Any other character splits words, so "Ref#A1-22" becomes REF, A1 and 22.
        foreach (var character in value) clean.Append(char.IsLetterOrDigit(character) ? char.ToUpperInvariant(character) : ' ');
        return clean.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }
}
