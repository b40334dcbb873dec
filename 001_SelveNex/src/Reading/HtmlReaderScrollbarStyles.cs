/*
 * Produces the CSS that recolors a reader page's scrollbars and text selection, and wraps it in a
 * script that injects it into the page. Patch serializes the target address, a revision number, a
 * style id and the combined CSS into one JSON literal. The script applies it only while the page
 * is still at that address and its marked style element holds no later revision, so patches that
 * arrive late or out of order are dropped.
 */
using System.Windows.Media;

namespace SelveNex.Reading;

internal readonly record struct HtmlScrollbarPalette(
    Color Track, Color Thumb, Color Hover, Color Pressed);

internal readonly record struct HtmlTextSelectionPalette(Color Fill, Color Foreground)
{
    internal static readonly HtmlTextSelectionPalette Default = new(
        Color.FromRgb(166, 207, 240), Color.FromRgb(11, 17, 24));

    /// <summary>
    /// Emits six hex digits with no alpha, so the default fill (166, 207, 240) becomes #A6CFF0.
    /// </summary>
    static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// The rules sit in a named layer and inside a forced-colors:none query, so when the system
    /// forces its own colors the selection keeps them.
    /// </summary>
    internal string Css =>
        $$"""
@layer ixberex-reader-selection {
  @media screen and (forced-colors:none) {
    :root::selection,:root *::selection {
      color:{{Hex(Foreground)}}!important;
      background-color:{{Hex(Fill)}}!important;
    }
  }
}
""";
}

internal static class HtmlReaderScrollbarStyles
{
    internal static readonly HtmlScrollbarPalette Light = new(
        Track: Color.FromRgb(238, 245, 250),
        Thumb: Color.FromRgb(180, 203, 220),
        Hover: Color.FromRgb(143, 180, 204),
        Pressed: Color.FromRgb(110, 164, 196));

    /// <summary>
    /// Unlike the selection hex, this appends alpha: FromRgb gives A=255, so Track (238, 245, 250)
    /// becomes #EEF5FAFF.
    /// </summary>
    static string Hex(Color color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}";

    /// <summary>
    /// The thumb gets a 3px border in the track color with padding-box clipping, so it appears
    /// inset within the 14px track; arrow buttons are hidden.
    /// </summary>
    internal static string Css(HtmlScrollbarPalette palette) =>
$$"""
:root,:root *{scrollbar-width:auto!important;scrollbar-color:auto!important}
:root::-webkit-scrollbar,:root *::-webkit-scrollbar{width:14px!important;height:14px!important}
:root::-webkit-scrollbar-track,:root *::-webkit-scrollbar-track{background:{{Hex(palette.Track)}}!important;border:0!important}
:root::-webkit-scrollbar-thumb,:root *::-webkit-scrollbar-thumb{background:{{Hex(palette.Thumb)}}!important;background-clip:padding-box!important;border:3px solid {{Hex(palette.Track)}}!important;border-radius:8px!important;min-height:32px!important;min-width:32px!important;box-shadow:none!important}
:root::-webkit-scrollbar-thumb:hover,:root *::-webkit-scrollbar-thumb:hover{background-color:{{Hex(palette.Hover)}}!important}
:root::-webkit-scrollbar-thumb:active,:root *::-webkit-scrollbar-thumb:active{background-color:{{Hex(palette.Pressed)}}!important}
:root::-webkit-scrollbar-button,:root *::-webkit-scrollbar-button{display:none!important;width:0!important;height:0!important}
:root::-webkit-scrollbar-corner,:root *::-webkit-scrollbar-corner{background:{{Hex(palette.Track)}}!important}
""";

    internal static string Patch(
        string address,
        long revision,
        HtmlScrollbarPalette palette,
        HtmlTextSelectionPalette selection)
    {
        const string diagnosticPrefix = "selvenex-scrollbars-";
        string[] segments = new Uri(address).Segments;
        string revealId = diagnosticPrefix + segments[^2].Trim('/');
        // JSON is a valid script expression, so the address and CSS are embedded as escaped string
        // literals instead of being spliced in raw.
        string payload = System.Text.Json.JsonSerializer.Serialize(
            new
            {
                address,
                revision,
                styleId = revealId,
                css = Css(palette) + "\n" + selection.Css
            });
        // The script returns false if the page has navigated away or an owned style already holds
        // a later revision; an equal revision is applied again. An element with the id that is not
        // a marked style is left in place and a new style is created. Appending moves the style to
        // the end of the root element. The scroll offset is read before the change and restored if
        // the new scrollbar rules shifted it.
        return $$"""
(() => {const patch={{payload}};if(location.href!==patch.address)return false;
let style=document.getElementById(patch.styleId);
const owned=style && style.tagName==='STYLE' && style.dataset.ixberexUi==='scrollbars';
if(owned && Number(style.dataset.ixberexRevision)>patch.revision)return false;
if(!owned){
    style=document.createElement('style');style.id=patch.styleId;style.dataset.ixberexUi='scrollbars';
}
const x=scrollX,y=scrollY;
style.dataset.ixberexRevision=String(patch.revision);style.textContent=patch.css;
document.documentElement.appendChild(style);
if(scrollX!==x || scrollY!==y)scrollTo(x,y);
return true;
})()
""";
    }
}
