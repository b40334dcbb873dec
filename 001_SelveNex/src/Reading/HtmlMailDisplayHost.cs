/*
 * Generates a JavaScript expression that recolors an already rendered HTML mail body for a dark
 * reader theme, or reverts an earlier recoloring when dark is false. The script keeps its state on
 * the page's document under a global symbol, so each newer patch for the same page first undoes
 * the previous one and then applies its own; revisions order the patches. All computed styles are
 * read in one depth-first pass before any inline style is written. The expression evaluates to
 * true when the page ends at the requested revision, and to false when the address differs, the
 * revision is older, or the page has no body.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MimeKit;
using Microsoft.Web.WebView2.Core;
using WpfColor = System.Windows.Media.Color;

namespace SelveNex.Reading;

/// <summary>
/// Immutable value record pairing a slot and an address with an HtmlMailResource; as a record it
/// compares equal only when all three values match.
/// </summary>
internal sealed record HtmlMailImageUpdate(string Slot, string Address, HtmlMailResource Resource);

/// <summary>
/// Holds the script builder and its color conversion with no state of its own, since everything a
/// page needs between patches lives in that page's document. Inside the script, images between 2
/// and 320 pixels wide and 2 and 160 high keep their original light backing inside their own box
/// when the surrounding surface would otherwise turn dark.
/// </summary>
internal static class HtmlReaderBodyStyles
{
    /// <summary>
    /// Callers pass a revision that grows with each change of theme or content: a lower revision
    /// than the one applied returns false and leaves the page alone, and the same revision returns
    /// true without work. With dark false the script only undoes earlier changes, so one call both
    /// applies and removes the theme. Each written property gets important priority, and the prior
    /// style attribute and property values are recorded so the next patch can restore them,
    /// property by property if an arriving image has since rewritten the attribute. canvas, text
    /// and link are the sheet, neutral text and link colors the script blends toward.
    /// </summary>
    internal static string Patch(string address, long revision, bool dark, WpfColor canvas, WpfColor text, WpfColor link)
    {
        // Serializing instead of concatenating keeps the address a valid quoted JavaScript string
        // that the script compares with location.href; the colors become three-number arrays such
        // as [32,32,32], which the script's mix and css helpers read by index 0 to 2.
        var patchJson = System.Text.Json.JsonSerializer.Serialize(
            new { address, revision, dark, canvas = Rgb(canvas), text = Rgb(text), link = Rgb(link) });

        // Within the script, a text color is replaced only when its contrast against the adapted
        // surface is below 4.5; links move toward patch.link, near-gray text (channel spread under
        // 48) toward patch.text, other hues keep their hue, and a base that still fails is mixed
        // toward white or black in 10% steps. darkSurface lifts the canvas toward white by at most
        // 12%: pure white (luminance 1) maps to the canvas itself, a card of luminance 0.8 gets
        // 0.2 × 0.4 = 8% white. Dark-authored pages whose dark media rule applies are not
        // recolored.
        return
            "(() => {const patch=" + patchJson + @";if (location.href !== patch.address) return false;
const key = Symbol.for('SelveNex.bodyAppearance');
const state = document[key] ??= { revision: -1, changes: [] };
if (state.revision > patch.revision) return false;
if (state.revision === patch.revision) return true;
const x = scrollX, y = scrollY;
function finish() {
    state.revision = patch.revision;
    if (scrollX !== x || scrollY !== y) scrollTo(x, y);
    return true;
}

// Restore exact attributes when possible. An image arriving since the last patch
// may have changed a background URL; in that case restore just our properties.
for (const change of state.changes) {
    const { element, original, applied, properties } = change;
    if (element.getAttribute('style') === applied) {
        if (original === null) element.removeAttribute('style');
        else element.setAttribute('style', original);
    } else {
        for (const [name, value, priority] of properties) {
            if (value) element.style.setProperty(name, value, priority);
            else element.style.removeProperty(name);
        }
    }
}
state.changes = [];
state.scheme?.remove();
state.scheme = null;
if (!patch.dark) return finish();
// The renderer prepends its defaults to the head. Override that light default
// at equal specificity, leaving the sender's own scheme declarations in the cascade.
const scheme = document.createElement('style');
scheme.textContent = '@media screen{html{color-scheme:dark}}';
document.head.insertBefore(scheme, document.head.firstElementChild?.nextSibling ?? null);
state.scheme = scheme;

const parsed = new Map();
function rgb(value) {
    if (parsed.has(value)) return parsed.get(value);
    const match = /^rgba?\(\s*([\d.]+),\s*([\d.]+),\s*([\d.]+)(?:,\s*([\d.]+))?\)$/i.exec(value);
    const color = match ? [+match[1], +match[2], +match[3], match[4] === undefined ? 1 : +match[4]] : null;
    parsed.set(value, color);
    return color;
}
function mix(a, b, amount) {
    if (amount === 0) return a;
    if (amount === 1) return b;
    return [0, 1, 2].map(i => a[i] * (1 - amount) + b[i] * amount);
}
function css(color) { return 'rgb(' + color.slice(0, 3).map(Math.round).join(',') + ')'; }
function luminance(color) {
    const linear = color.slice(0, 3).map(value => {
        const v = value / 255;
        return v <= 0.04045 ? v / 12.92 : ((v + 0.055) / 1.055) ** 2.4;
    });
    return linear[0] * 0.2126 + linear[1] * 0.7152 + linear[2] * 0.0722;
}
function contrast(a, b) {
    const l = luminance(a), r = luminance(b);
    return (Math.max(l, r) + 0.05) / (Math.min(l, r) + 0.05);
}
const white = [255,255,255], black = [0,0,0];
function isLightSurface(color) {
    const [r, g, b] = color;
    return Math.min(r, g, b) >= 144 && Math.max(r, g, b) - Math.min(r, g, b) <= 50;
}
function darkSurface(color) {
    // Keep the sheet at canvas luminance; slightly darker receipt cards become raised.
    return mix(patch.canvas, white, Math.min(0.12, (1 - luminance(color)) * 0.4));
}
const gradients = new Map();
function neutralGradient(image) {
    if (!image.includes('gradient(')) return null;
    if (gradients.has(image)) return gradients.get(image);
    // Keep image layers and mixed-color artwork intact. For a simple pale gradient,
    // preserve its direction and stops and use its midpoint to estimate text contrast.
    const colorToken = /rgba?\([^()]+\)/gi;
    const functions = image.replace(colorToken, '').match(/[a-z][\w-]*\(/gi) ?? [];
    const stops = Array.from(image.matchAll(colorToken), match => rgb(match[0]));
    let result = null;
    if (functions.every(name => /^(?:repeating-)?(?:linear|radial|conic)-gradient\($/i.test(name))
        && stops.length >= 2 && stops.every(stop => stop && stop[3] === 1 && isLightSurface(stop))) {
        const middle = mix(stops[0], stops[stops.length - 1], 0.5);
        result = { original: middle, adapted: darkSurface(middle),
            image: image.replace(colorToken, token => css(darkSurface(rgb(token)))) };
    }
    gradients.set(image, result);
    return result;
}
function readableColor(original, surface, isLink) {
    if (original[3] === 0 || contrast(mix(surface, original, original[3]), surface) >= 4.5) return null;
    const [r, g, b] = original;
    const neutral = Math.max(r, g, b) - Math.min(r, g, b) < 48;
    const base = isLink ? patch.link : neutral ? patch.text : original;
    if (contrast(base, surface) >= 4.5) return css(base);
    const end = contrast(white, surface) >= contrast(black, surface) ? white : black;
    for (let step = 1; step <= 10; step++) {
        const result = mix(base, end, step / 10).map(Math.round);
        if (contrast(result, surface) >= 4.5) return css(result);
    }
    return css(end);
}
const root = document.documentElement, body = document.body;
if (!body) return false;
const authoredCanvas = [body, root].map(el => rgb(getComputedStyle(el).backgroundColor))
    .find(color => color && color[3] === 1);
if (authoredCanvas && luminance(authoredCanvas) < 0.12 && matchMedia('(prefers-color-scheme: dark)').matches) {
    const declaresDark = sheet => {
        for (const rule of sheet.cssRules) {
            if (rule.type === CSSRule.MEDIA_RULE && /prefers-color-scheme\s*:\s*dark/i.test(rule.conditionText)
                && matchMedia(rule.conditionText).matches) return true;
            if (rule.cssRules && declaresDark(rule)) return true;
        }
        return false;
    };
    if (Array.from(document.styleSheets).some(declaresDark)) {
        return finish();
    }
}
const changes = [];
const base = { original: white, adapted: patch.canvas, artwork: false, link: false, adjusted: null };
// Read computed styles together; don't force a style/layout flush for every node.
function inspect(element, parent) {
    const style = getComputedStyle(element), background = rgb(style.backgroundColor);
    const alpha = background?.[3] ?? 0;
    let original = background ? mix(parent.original, background, alpha) : parent.original;
    let adapted = background ? mix(parent.adapted, background, alpha) : parent.adapted;
    const gradient = neutralGradient(style.backgroundImage);
    const ownArtwork = style.backgroundImage !== 'none' && !gradient;
    const artwork = ownArtwork || (!gradient && ((alpha < 1 && parent.artwork) || !background));
    const link = element.localName === 'a' || parent.link;
    const values = [];

    if (element.localName === 'img') {
        // A transparent dark wordmark needs its original backing. Keep the backing
        // inside the image box. Opaque photo pixels cover it naturally.
        if (!artwork && isLightSurface(original) && !isLightSurface(adapted)) {
            const bounds = element.getBoundingClientRect();
            if (bounds.width > 2 && bounds.width <= 320 && bounds.height > 2 && bounds.height <= 160) {
                values.push(['background-color', css(original)]);
                adapted = original;
            }
        }
    } else if (ownArtwork && !parent.artwork && isLightSurface(original) && !isLightSurface(adapted)) {
        values.push(['background-color', css(original)]);
        adapted = original;
    } else if (!artwork && alpha > 0 && isLightSurface(original)) {
        adapted = darkSurface(original);
        values.push(['background-color', css(adapted)]);
    } else if (element === root && alpha === 0 && !artwork) {
        values.push(['background-color', css(patch.canvas)]);
    }
    if (gradient && element.localName !== 'img') {
        values.push(['background-image', gradient.image]);
        original = gradient.original;
        adapted = gradient.adapted;
    }

    const foreground = rgb(style.color);
    const sameText = parent.originalColor === style.color && parent.adapted === adapted &&
        parent.link === link && parent.artwork === artwork;
    const adjusted = sameText ? parent.adjusted : foreground && !artwork ? readableColor(foreground, adapted, link) : null;
    if (adjusted) values.push(['color', adjusted]);
    else if (parent.adjusted && parent.originalColor === style.color)
        values.push(['color', style.color]);

    // Keep rules and cell boundaries legible without changing their geometry.
    if (!artwork && (style.borderTopStyle !== 'none' || style.borderBottomStyle !== 'none' ||
        style.borderLeftStyle !== 'none' || style.borderRightStyle !== 'none')) {
        for (const side of ['top','right','bottom','left']) {
            const name = 'border-' + side + '-color';
            const borderColor = rgb(style.getPropertyValue(name));
            if (borderColor && borderColor[3] === 1 && isLightSurface(borderColor))
                values.push([name, css(mix(patch.canvas, patch.text, 0.25))]);
        }
    }
    if (values.length) changes.push([element, values]);
    return { element, original, adapted, artwork, link, originalColor: style.color, adjusted };
}
const ancestors = [inspect(body, inspect(root, base))];
const skip = new Set(['STYLE','META','LINK','SCRIPT','NOSCRIPT','BR','WBR']);
let node = body.firstElementChild;
while (node) {
    if (!node.hidden && !skip.has(node.tagName)) {
        const context = inspect(node, ancestors[ancestors.length - 1]);
        if (node.firstElementChild) {
            ancestors.push(context);
            node = node.firstElementChild;
            continue;
        }
    }
    while (!node.nextElementSibling && ancestors.length > 1) node = ancestors.pop().element;
    node = node.nextElementSibling;
}

for (const [element, values] of changes) {
    const properties = [], original = element.getAttribute('style');
    for (const [name, value] of values) {
        properties.push([name, element.style.getPropertyValue(name), element.style.getPropertyPriority(name)]);
        element.style.setProperty(name, value, 'important');
    }
    state.changes.push({element, original, applied: element.getAttribute('style'), properties});
}
return finish();
})()";
    }

    /// <summary>
    /// Drops alpha, so the script always treats the theme colors as opaque; this three-element
    /// array is the shape JsonSerializer emits for canvas, text and link in the patch object.
    /// </summary>
    internal static int[] Rgb(WpfColor color) => [color.R, color.G, color.B];
}
