/*
 * Holds a fixed list of emoji entries for the composer picker and filters it by a typed query.
 * Search splits the query on whitespace and keeps, in list order, each entry for which every word
 * either equals the emoji text exactly or appears, ignoring case, inside its name or keywords. A
 * blank query gets the shared Entries list back unfiltered. Matching is by substring rather than
 * whole word, so a word such as "hot" finds both "fire" (keywords "hot lit") and "hot beverage".
 */
namespace SelveNex.Preview;

/// <summary>
/// The emoji offered by the composer's picker: a small hand-made list (no emoji data package is
/// available), each with the words it is found by.
/// </summary>
internal static class ComposerEmojiCatalog
{
    /// <summary>Buttons per picker row; arrow-key moves step by this many.</summary>
    internal const int PickerColumns = 8;

    /// <summary>
    /// Text is the exact string written into the editor and matched whole against a query word;
    /// Name and Keywords are searched as single strings, so any keyword in the space-separated list
    /// can match.
    /// </summary>
    internal sealed record Entry(string Text, string Name, string Keywords);

    /// <summary>
    /// The order here is the order the picker shows and the order Search returns; adding an entry
    /// with a keyword already in use makes it appear alongside the existing matches, as "love"
    /// gives heart-eyes, kiss and red heart.
    /// </summary>
    internal static IReadOnlyList<Entry> Entries { get; } =
    [
        new("\U0001F600", "grinning face", "smile happy"),
        new("\U0001F603", "grinning face with big eyes", "smile happy"),
        new("\U0001F604", "grinning face with smiling eyes", "smile happy laugh"),
        new("\U0001F601", "beaming face", "grin smile"),
        new("\U0001F602", "face with tears of joy", "laugh lol"),
        new("\U0001F642", "slightly smiling face", "smile"),
        new("\U0001F609", "winking face", "wink"),
        new("\U0001F60A", "smiling face with smiling eyes", "blush happy"),
        new("\U0001F60D", "smiling face with heart-eyes", "love"),
        new("\U0001F618", "face blowing a kiss", "love kiss"),
        new("\U0001F60E", "smiling face with sunglasses", "cool"),
        new("\U0001F914", "thinking face", "think hmm"),
        new("\U0001F610", "neutral face", "meh"),
        new("\U0001F644", "face with rolling eyes", "eyeroll"),
        new("\U0001F62E", "face with open mouth", "surprise wow"),
        new("\U0001F622", "crying face", "sad tear"),
        new("\U0001F62D", "loudly crying face", "sad sob"),
        new("\U0001F620", "angry face", "mad"),
        new("\U0001F631", "face screaming in fear", "scared shock"),
        new("\U0001F634", "sleeping face", "tired sleep"),
        new("\U0001F637", "face with medical mask", "sick ill"),
        new("\U0001F973", "partying face", "party celebrate"),
        new("\U0001F917", "hugging face", "hug thanks"),
        new("\U0001F605", "grinning face with sweat", "relief phew"),
        new("\U0001F44D", "thumbs up", "yes ok like agree"),
        new("\U0001F44E", "thumbs down", "no dislike"),
        new("\U0001F44F", "clapping hands", "applause congrats"),
        new("\U0001F64C", "raising hands", "hooray celebrate"),
        new("\U0001F64F", "folded hands", "please thanks pray"),
        new("\U0001F44B", "waving hand", "hello bye wave"),
        new("\U0001F44C", "OK hand", "ok perfect"),
        new("\u270C\uFE0F", "victory hand", "peace"),
        new("\U0001F91D", "handshake", "deal agree"),
        new("\U0001F4AA", "flexed biceps", "strong"),
        new("\U0001F440", "eyes", "look see"),
        new("\u2764\uFE0F", "red heart", "love"),
        new("\U0001F494", "broken heart", "sad"),
        new("\u2B50", "star", "favourite"),
        new("\U0001F525", "fire", "hot lit"),
        new("\u2728", "sparkles", "new shiny"),
        new("\U0001F389", "party popper", "celebrate congrats tada"),
        new("\U0001F381", "wrapped gift", "present birthday"),
        new("\U0001F382", "birthday cake", "birthday"),
        new("\U0001F4AF", "hundred points", "100 perfect"),
        new("\u2705", "check mark button", "done yes ok"),
        new("\u274C", "cross mark", "no wrong"),
        new("\u26A0\uFE0F", "warning", "caution alert"),
        new("\u2753", "question mark", "question"),
        new("\u2757", "exclamation mark", "important"),
        new("\U0001F4A1", "light bulb", "idea"),
        new("\U0001F4CC", "pushpin", "pin important"),
        new("\U0001F4CE", "paperclip", "attachment"),
        new("\U0001F4C5", "calendar", "date meeting"),
        new("\u23F0", "alarm clock", "time reminder"),
        new("\U0001F4E7", "e-mail", "email mail"),
        new("\U0001F4DE", "telephone receiver", "phone call"),
        new("\U0001F4BB", "laptop", "computer work"),
        new("\U0001F4C8", "chart increasing", "growth up"),
        new("\U0001F4C9", "chart decreasing", "down"),
        new("\U0001F4DD", "memo", "note write"),
        new("\U0001F4C4", "page facing up", "document"),
        new("\U0001F512", "locked", "secure private"),
        new("\U0001F680", "rocket", "launch ship"),
        new("\U0001F3AF", "direct hit", "target goal"),
        new("\U0001F3C6", "trophy", "win award"),
        new("\u2615", "hot beverage", "coffee tea"),
        new("\U0001F37A", "beer mug", "drinks"),
        new("\U0001F355", "pizza", "food lunch"),
        new("\u2600\uFE0F", "sun", "sunny weather"),
        new("\U0001F308", "rainbow", "weather"),
        new("\u2614", "umbrella with rain drops", "rain weather"),
        new("\u2744\uFE0F", "snowflake", "cold winter"),
        new("\U0001F33B", "sunflower", "flower"),
        new("\U0001F436", "dog face", "dog pet"),
        new("\U0001F431", "cat face", "cat pet"),
        new("\U0001F30D", "globe showing Europe-Africa", "world earth"),
        new("\u2708\uFE0F", "airplane", "travel flight"),
        new("\U0001F3E0", "house", "home"),
        new("\U0001F697", "automobile", "car"),
        new("\U0001F44A", "oncoming fist", "bump"),
    ];

    /// <summary>
    /// Entries whose name or keywords contain every word of the query, in catalog order; a blank
    /// query gives every entry, and the emoji itself finds its own entry.
    /// </summary>
    internal static IReadOnlyList<Entry> Search(string? query)
    {
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps, so
        // null, "" and "   " all give no words, while "happy smile" gives two.
        var words = (query ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Only a query with no words at all skips filtering.
        if (words.Length == 0)
        {
            // This is the catalog's own list rather than a copy.
            return Entries;
        }

        // Each word may match a different field, but all must match: "happy smile" keeps only the
        // first three grinning faces, because "slightly smiling face" lacks "happy" and "smiling"
        // does not contain "smile".
        return Entries
            .Where(entry => words.All(word =>
                entry.Text == word
                || entry.Name.Contains(word, StringComparison.OrdinalIgnoreCase)
                || entry.Keywords.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }
}
