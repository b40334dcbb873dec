/*
 * Turns a raw MIME message or an HTML string into a self-contained page that a browser can show
 * without network access. FromMime extracts the HTML body and inline raster images, then hands
 * them to Create. Create strips active elements and attributes and rewrites links and image
 * references to tokens under a random per-instance folder. It then serializes the page into
 * _resources, which TryResolve and TryResolveLink serve by token. CloneForDisplay copies a
 * document into a new folder, rebasing every token, swapping host styles and turning loaded remote
 * images into local resources, while LoadedImagesComparedWith diffs two clones of one message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AngleSharp.Html.Parser;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Ixberex.Editor;
using MimeKit;
using System.Text.RegularExpressions;

namespace SelveNex.Reading;

/// <summary>Offline HTML projection. The browser never receives a remote network permission.</summary>
sealed class HtmlMailDocument
{
    /// <summary>
    /// Limit on the HTML body in characters, checked by both FromMime and Create.
    /// </summary>
    internal const int MaximumHtmlLength = 2_097_152;
    /// <summary>
    /// Budget for the serialized page plus all image bytes that are served together.
    /// </summary>
    internal const int MaximumPresentationBytes = 14 * 1024 * 1024;
    /// <summary>
    /// Under standard CSP rules this blocks scripts, fonts, connections, frames, objects and form
    /// targets, allows inline styles and only same-origin images.
    /// </summary>
    internal const string Csp = "default-src 'none'; script-src 'none'; style-src 'unsafe-inline'; img-src 'self'; font-src 'none'; connect-src 'none'; frame-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'; sandbox allow-same-origin";
    /// <summary>
    /// Absolute token URL to served content (the page and its images); one resource may sit under
    /// several keys, so totals use Distinct.
    /// </summary>
    readonly Dictionary<string, HtmlMailResource> _resources;
    /// <summary>
    /// Link token to real web destination, filled by Create and remapped by CloneForDisplay.
    /// </summary>
    readonly Dictionary<string, Uri> _links;
    /// <summary>
    /// Image token to blocked remote address; capped at 64 entries during a build.
    /// </summary>
    readonly Dictionary<string, Uri> _remoteImages;
    /// <summary>
    /// Build-time cache from a trimmed image reference (or "remote:" plus an absolute URI) to its
    /// token, so repeated references reuse one token.
    /// </summary>
    readonly Dictionary<string, string> _imageAddresses;
    /// <summary>
    /// Data URLs already decoded or rejected in this build; capped at 128.
    /// </summary>
    readonly HashSet<string> _checkedDataImages;
    /// <summary>
    /// Every instance gets a fresh random folder; clones pass the source's identity so
    /// LoadedImagesComparedWith can tell they belong to the same message.
    /// </summary>
    HtmlMailDocument(Guid? messageIdentity = null)
    {
        // The reserved .invalid domain cannot resolve, and the random folder keeps tokens from
        // different instances apart.
        Address = new Uri("https://mail-message.invalid/" + Guid.NewGuid().ToString("N") + "/index.html");
        _resources = new Dictionary<string, HtmlMailResource>(StringComparer.Ordinal);
        _links = new Dictionary<string, Uri>(StringComparer.Ordinal);
        _remoteImages = new Dictionary<string, Uri>(StringComparer.Ordinal);
        _imageAddresses = new Dictionary<string, string>(StringComparer.Ordinal);
        _checkedDataImages = new HashSet<string>(StringComparer.Ordinal);
        MessageIdentity = messageIdentity ?? Guid.NewGuid();
    }
    internal Guid MessageIdentity { get; }
    internal Uri Address { get; }
    internal bool TryResolveLink(string address, out Uri? destination) => _links.TryGetValue(address, out destination);
    /// <summary>
    /// Distinct counts a resource stored under several tokens once, so an image referenced twice is
    /// charged once against the byte budget.
    /// </summary>
    internal long ByteCount => _resources.Values.Distinct().Sum(resource => (long)resource.Bytes.Length);
    internal bool HasBlockedImages { get; private set; }
    internal bool TryResolve(string method, string address, out HtmlMailResource? resource)
    {
        resource = null;
        // Only GET requests resolve; any other method yields false with a null resource.
        return method == "GET" && _resources.TryGetValue(address, out resource);
    }
    /// <summary>
    /// Returns null when the message is too large or deep, or when its HTML body is missing, empty
    /// or over the HTML limit.
    /// </summary>
    internal static HtmlMailDocument? FromMime(byte[] original)
    {
        // Cheap pre-scan before MIME parsing: more than 600,000 newlines, or more than 512 lines
        // starting with "--", rejects the message outright.
        var lines = 0; var depth = 0;
        for (var index = 0; index < original.Length; index++)
            if (original[index] == '\n')
            {
                if (++lines > 600_000) return null;
                if (index + 2 < original.Length && original[index + 1] == '-' && original[index + 2] == '-' && ++depth > 512) return null;
            }
        using var source = new MemoryStream(original, writable: false);
        // Nesting beyond 32 MIME levels is bounded by the parser options.
        using var message = MimeMessage.Load(new ParserOptions { MaxMimeDepth = 32, }, source);
        var html = message.HtmlBody;
        if (html is not { Length: > 0 and <= MaximumHtmlLength }) return null;
        var images = new Dictionary<string, HtmlMailResource>(StringComparer.Ordinal);
        long inputBytes = 0, pixels = 0;
        foreach (var part in message.BodyParts.OfType<MimePart>())
        {
            // Stops collecting at 128 images or once 8 MiB of decoded image bytes have been
            // consumed.
            if (images.Count >= 128 || inputBytes >= 8L * 1024 * 1024) break;
            // A part qualifies only if it is a listed raster type, has content and carries a
            // Content-ID or Content-Location that HTML can reference.
            if (!IsRasterType(part.ContentType.MimeType) || part.Content is null || part.ContentId is null && part.ContentLocation is null) continue;
            byte[] bytes;
            try
            {
                // The stream limit is the remaining budget; with 7 MiB already used it accepts at
                // most 1 MiB, and an overflow throws IOException, which skips the part without
                // charging it.
                using var decoded = new LimitedImageStream(8L * 1024 * 1024 - inputBytes);
                part.Content.DecodeTo(decoded);
                bytes = decoded.ToArray(); inputBytes += bytes.Length;
            }
            catch (IOException) { continue; }
            // Bytes already count toward inputBytes here, even if the pixel checks below then skip
            // the image.
            var decodedPixels = RemoteMailImageLoader.DecodedPixelCount(bytes, part.ContentType.MimeType);
            // The subtraction form avoids overflow: with 60,000,000 pixels kept and 5,000,000
            // decoded, 60M > 59M, so the part is skipped.
            if (decodedPixels == 0 || pixels > 64_000_000 - decodedPixels) continue;
            pixels += decodedPixels;
            var resource = new HtmlMailResource(bytes, part.ContentType.MimeType, decodedPixels);
            // Angle brackets are trimmed to match how cid: references are looked up; TryAdd keeps
            // the first part for a duplicate key, and one resource may sit under both keys.
            if (part.ContentId is { Length: > 0 and <= 512 } identity) images.TryAdd(identity.Trim('<', '>'), resource);
            if (part.ContentLocation is { } location) images.TryAdd("location:" + location.OriginalString, resource);
        }
        // A relative Content-Location on the HTML part is dropped, since only an absolute one can
        // serve as a base.
        var base_ = message.BodyParts.OfType<TextPart>().FirstOrDefault(part => part.IsHtml)?.ContentLocation;
        return Create(html, images, base_ is { IsAbsoluteUri: true } ? base_ : null);
    }
    /// <summary>
    /// Builds the sanitized page; throws ArgumentException when the input HTML or the final
    /// page-plus-images total exceeds its limit.
    /// </summary>
    internal static HtmlMailDocument Create(string html,
        IReadOnlyDictionary<string, HtmlMailResource>? images = null, Uri? baseAddress = null)
    {
        if (html.Length > MaximumHtmlLength) throw new ArgumentException("HTML exceeds the reader display limit.", nameof(html));
        var result = new HtmlMailDocument();
        using var document = new HtmlParser().ParseDocument(html);
        // base_ comes from the caller's address if that is a web address, otherwise from the
        // document's <base href>; links resolve against base_, while images use baseAddress, which
        // keeps a caller value even when it is not a web address.
        if (!MailReaderLinks.TryGetWebAddress(baseAddress?.OriginalString, out var base_)
            && !MailReaderLinks.TryGetWebAddress(document.QuerySelector("base[href]")?.GetAttribute("href"), out base_))
            base_ = null;
        baseAddress ??= base_;
        // Runs before the removal list, which does not contain form; ToArray snapshots are needed
        // because moving or removing nodes changes the live collections.
        foreach (var form in document.QuerySelectorAll("form").ToArray())
        {
            // Embedded forms cannot be submitted in the read-only browser, but
            // hiding their contents silently destroys otherwise usable content.
            foreach (var child in form.ChildNodes.ToArray()) form.Parent?.InsertBefore(child, form);
            form.Remove();
        }
        foreach (var unsafeNode in document.QuerySelectorAll("script,iframe,frame,frameset,object,embed,applet,base,meta,link,input,button,textarea,select,video,audio,source,track,svg,math,template")
            .ToArray()) unsafeNode.Remove();
        // Zero-sized images without a source or alternative text carry no content.
        foreach (var pixel in document.QuerySelectorAll("img[width='0'][height='0']").ToArray())
            if (string.IsNullOrWhiteSpace(pixel.GetAttribute("src")) && string.IsNullOrWhiteSpace(pixel.GetAttribute("srcset")) && string.IsNullOrWhiteSpace(pixel.GetAttribute("alt"))) pixel.Remove();
        // Only attributes and text change inside this loop, so the live All enumeration is not
        // invalidated by removals.
        foreach (var element in document.All)
        {
            foreach (var attribute in element.Attributes.ToArray())
                if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase) || attribute.Name is "srcdoc" or "srcset" or "ping" or "download" or "autofocus" or "contenteditable" or "formaction")
                    element.RemoveAttribute(attribute.Name);
            if (element.LocalName is "a" or "area")
            {
                var href = element.GetAttribute("href");
                if (href is not null)
                {
                    // Remove any message-provided target so the message cannot
                    // choose where the link opens.
                    element.RemoveAttribute("target");
                    href = href.Trim();
                    // A relative href that is not empty and not a fragment is resolved against
                    // base_ before the web-address check; fragment-only or unresolvable links lose
                    // their href.
                    if (!MailReaderLinks.TryGetWebAddress(href, out var destination) && base_ is not null
                        && href.Length > 0 && href[0] != '#' && Uri.TryCreate(base_, href, out var resolved))
                        MailReaderLinks.TryGetWebAddress(resolved.AbsoluteUri, out destination);
                    if (destination is null)
                        element.RemoveAttribute("href");
                    else
                    {
                        // The token is the next index under the instance folder, such as link-0
                        // then link-1, so tokens stay unique as _links grows.
                        var token = new Uri(result.Address, "link-" + result._links.Count).AbsoluteUri;
                        result._links.Add(token, destination);
                        element.SetAttribute("href", token);
                        // The title shows the real destination because the href now holds only the
                        // token.
                        element.SetAttribute("title", destination.AbsoluteUri);
                        // Remove nested titles so the link address is the only
                        // tooltip.
                        foreach (var item in element.QuerySelectorAll("[title]"))
                            item.RemoveAttribute("title");
                    }
                }
            }
            var background = element.GetAttribute("background");
            if (background is not null)
            {
                var address = result.ResolveImage(background, images, baseAddress);
                if (address is null) element.RemoveAttribute("background");
                else element.SetAttribute("background", address);
            }
            var style = element.GetAttribute("style");
            // Inline style attributes and <style> blocks both have their image URLs rewritten to
            // tokens or about:blank.
            if (style is not null) element.SetAttribute("style", result.ResolveCssImages(style, images, baseAddress));
            if (element.LocalName is "style") element.TextContent = result.ResolveCssImages(element.TextContent, images, baseAddress);
            if (element.LocalName is not "img") continue;
            // A missing src becomes the empty string, which ResolveImage rejects, so such images
            // count as blocked and get fallback alt text.
            var source = element.GetAttribute("src") ?? "";
            var resolved_ = result.ResolveImage(source, images, baseAddress);
            if (resolved_ is null)
            {
                element.RemoveAttribute("src");
                result.HasBlockedImages = true;
                if (string.IsNullOrWhiteSpace(element.GetAttribute("alt")))
                    element.SetAttribute("alt", "Image unavailable offline");
            }
            else element.SetAttribute("src", resolved_);
        }
        // Prepended to head so message styles that come later can override these defaults; the
        // HTML parser always creates head and html elements.
        var style_element = document.CreateElement("style");
        style_element.TextContent = "@layer ixberex-reader-selection;html{color-scheme:light dark}" +
            "body{margin:12px;font-family:'Segoe UI',sans-serif;font-size:14px;background:white;color:#172b3a;overflow-wrap:break-word}" +
            "img{max-width:calc(100vw - 24px)}img:not([height]){height:auto}";
        document.Head!.Prepend(style_element);
        // The selection and scrollbar styles are appended at the end of the root, after all
        // message content; their text must equal DefaultSelectionCss and DefaultScrollbarCss so
        // ReplaceHostStyle can find and swap them.
        var selection_css = document.CreateElement("style");
        selection_css.SetAttribute("data-ixberex-ui", "selection");
        selection_css.TextContent = DefaultSelectionCss;
        document.DocumentElement!.AppendChild(selection_css);
        var scrollbar_css = document.CreateElement("style");
        scrollbar_css.SetAttribute("data-ixberex-ui", "scrollbar-default");
        scrollbar_css.TextContent = HtmlReaderScrollbarStyles.Css(HtmlReaderScrollbarStyles.Light);
        document.DocumentElement!.AppendChild(scrollbar_css);
        // The page is stored under the instance address and counts no decoded pixels.
        result._resources[result.Address.AbsoluteUri] = new HtmlMailResource(
            System.Text.Encoding.UTF8.GetBytes("<!doctype html>" + document.DocumentElement.OuterHtml), "text/html; charset=utf-8", 0);
        // These caches only serve the build; ResolveImage is reached only through Create, so
        // nothing reads them afterwards.
        result._imageAddresses.Clear(); result._checkedDataImages.Clear();
        if (result.ByteCount > MaximumPresentationBytes) throw new ArgumentException("HTML presentation exceeds the reader memory limit.", nameof(html));
        return result;
    }
    static bool IsRasterType(string type) => type.ToLowerInvariant() is "image/png" or "image/jpeg" or "image/gif" or "image/webp" or "image/bmp";
    /// <summary>
    /// Only base64 data URLs of the five listed raster subtypes qualify, compared
    /// case-insensitively.
    /// </summary>
    static bool IsRasterDataUrl(string value) => new[] { "png", "jpeg", "gif", "webp", "bmp" }.Any(type =>
        value.StartsWith("data:image/" + type + ";base64,", StringComparison.OrdinalIgnoreCase));
    internal IReadOnlyDictionary<string, Uri> RemoteImages => _remoteImages;
    internal long DecodedPixels => _resources.Values.Distinct().Sum(image => image.DecodedPixels);
    /// <summary>
    /// Maps one image reference to a token for a local resource or a blocked remote image, or
    /// returns null when it cannot be shown or a limit is reached.
    /// </summary>
    string? ResolveImage(string original, IReadOnlyDictionary<string, HtmlMailResource>? images, Uri? baseAddress)
    {
        var value = original.Trim();
        if (value.Length == 0) return null;
        // A cached reference returns its existing token, so repeats are neither decoded nor
        // charged again.
        if (_imageAddresses.TryGetValue(value, out var previous)) return previous;
        HtmlMailResource? inline = null;
        // Decode each distinct data: image at most once per document build.
        if (IsRasterDataUrl(value))
        {
            // A value reaching here a second time failed before (successes return from the cache),
            // so it is rejected without decoding again.
            if (_checkedDataImages.Count >= 128 || !_checkedDataImages.Add(value)) return null;
            // IsRasterDataUrl proved the prefix, so the first ';' ends the MIME type and
            // ";base64," follows it.
            var separator = value.IndexOf(';');
            var source = value.AsSpan(separator + ";base64,".Length);
            // Upper bound on decoded length: 8 base64 chars give room for 6 + 3 = 9 bytes, trimmed
            // to the written count below.
            var bytes = new byte[source.Length / 4 * 3 + 3];
            if (!Convert.TryFromBase64Chars(source, bytes, out var written) || written == 0) return null;
            Array.Resize(ref bytes, written);
            // Skipping the five characters of "data:" leaves the type, for example image/png.
            var type = value[5..separator].ToLowerInvariant();
            var decodedPixels = RemoteMailImageLoader.DecodedPixelCount(bytes, type);
            if (decodedPixels <= 0) return null;
            inline = new HtmlMailResource(bytes, type, decodedPixels);
        }
        else if (images is not null)
        {
            // cid: references are unescaped and stripped of brackets to match the keys from
            // FromMime; anything else is tried as a raw Content-Location.
            var lookup = value.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)
                ? Uri.UnescapeDataString(value[4..]).Trim('<', '>') : "location:" + value;
            images.TryGetValue(lookup, out inline);
            if (inline is null && baseAddress is not null && Uri.TryCreate(baseAddress, value, out var resolved))
                images.TryGetValue("location:" + resolved.AbsoluteUri, out inline);
            // Last resort compares every location key and the request after resolving both against
            // the base, so different spellings of one address still match.
            if (inline is null && baseAddress is not null)
                inline = images.FirstOrDefault(pair => pair.Key.StartsWith("location:", StringComparison.Ordinal)
                    && Uri.TryCreate(baseAddress, pair.Key[9..], out var keyed) && Uri.TryCreate(baseAddress, value, out var requested) && keyed == requested).Value;
        }
        // Indexed from the cache size, which only grows during a build, so each image-N token is
        // unique even though not every computed address is used.
        var address = new Uri(Address, "image-" + _imageAddresses.Count).AbsoluteUri;
        if (inline is not null && IsRasterType(inline.ContentType))
        {
            // An instance already served under another token is not charged again; otherwise the
            // pixel and byte budgets must both hold.
            if (!_resources.ContainsValue(inline))
            {
                if (DecodedPixels > 64_000_000 - inline.DecodedPixels || ByteCount + inline.Bytes.Length > MaximumPresentationBytes) return null;
            }
            _resources[address] = inline; _imageAddresses[value] = address; return address;
        }
        Uri? remote = null;
        // Protocol-relative references are treated as https.
        if (value.StartsWith("//", StringComparison.Ordinal)) Uri.TryCreate("https:" + value, UriKind.Absolute, out remote);
        else if (!Uri.TryCreate(value, UriKind.Absolute, out remote) && baseAddress is not null)
            Uri.TryCreate(baseAddress, value, out remote);
        // Set for every reference that is not inline, including ones rejected just below.
        HasBlockedImages = true;
        // Do not depend on a distinct image count here. Duplicate blocked
        // addresses can cause a count check to accept one more value than
        // fits in the remote dictionary.
        if (remote is null || !RemoteMailImageLoader.IsAllowedAddress(remote) || _remoteImages.Count >= 64) return null;
        // A "remote:" key collects every spelling of one absolute address, so they share one token
        // and one remote entry.
        if (_imageAddresses.TryGetValue("remote:" + remote.AbsoluteUri, out var sharedAddress))
        {
            _imageAddresses[value] = sharedAddress;
            return sharedAddress;
        }
        _remoteImages[address] = remote;
        _imageAddresses[value] = address;
        _imageAddresses["remote:" + remote.AbsoluteUri] = address;
        return address;
    }
    /// <summary>
    /// Captures the URL from url("..."), url('...') or an unquoted url(...) as group u.
    /// </summary>
    static readonly Regex CssUrl = new(@"url\(\s*(?:""(?<u>[^""]*)""|'(?<u>[^']*)'|(?<u>[^)\s]+))\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    // The atomic group prevents backtracking into a declaration value. A plain
    // [{;]+:[^;}]+ over an entire generated style string is super-linear
    // and can take seconds on one hostile message.
    static readonly Regex ImageDeclaration = new(@"(?<p>(?:^|[;{])\s*(?:background(?:-image)?|border-image(?:-source)?|list-style(?:-image)?)\s*:)(?<v>(?>url\([^)]*\)|[^;}])+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Rewrites only url() values inside background, border-image and list-style declarations; an
    /// unresolved image becomes about:blank, and a regex timeout returns an empty string, dropping
    /// that whole CSS text.
    /// </summary>
    string ResolveCssImages(string css, IReadOnlyDictionary<string, HtmlMailResource>? images, Uri? baseAddress)
    {
        try
        {
            return ImageDeclaration.Replace(css, declaration =>
                declaration.Groups["p"].Value + CssUrl.Replace(declaration.Groups["v"].Value, match =>
                    $"url(\"{ResolveImage(match.Groups["u"].Value, images, baseAddress) ?? "about:blank"}\")"));
        }
        catch (RegexMatchTimeoutException) { return ""; }
    }
    /// <summary>
    /// The default light palette and default selection pass null, leaving the host styles as they
    /// are; no remote images are loaded here.
    /// </summary>
    internal HtmlMailDocument PrepareDisplay(HtmlScrollbarPalette palette, HtmlTextSelectionPalette selection, bool gateFirstPaint = false) => CloneForDisplay(NoNewImages,
        palette == HtmlReaderScrollbarStyles.Light ? null : HtmlReaderScrollbarStyles.Css(palette),
        selection == HtmlTextSelectionPalette.Default ? null : selection.Css, gateFirstPaint);
    /// <summary>
    /// Null styles keep whatever host CSS the current page already holds.
    /// </summary>
    internal HtmlMailDocument WithRemoteImages(IReadOnlyDictionary<Uri, HtmlMailResource> loaded) =>
        CloneForDisplay(loaded, null, null);
    /// <summary>
    /// Copies into a new folder, rewriting every key and every token inside the page text, so old
    /// and new tokens never mix.
    /// </summary>
    HtmlMailDocument CloneForDisplay(IReadOnlyDictionary<Uri, HtmlMailResource> loaded, string? scrollbarCss, string? selectionCss,
        bool gateFirstPaint = false)
    {
        var result = new HtmlMailDocument(MessageIdentity);
        // Both bases are the folder URL ending in the random segment and a slash.
        var oldBase = new Uri(Address, ".").AbsoluteUri;
        var newBase = new Uri(result.Address, ".").AbsoluteUri;
        foreach (var pair in _resources)
        {
            var key = pair.Key.Replace(oldBase, newBase, StringComparison.Ordinal);
            // Only the page is rebuilt; image resources are reused as the same instances.
            result._resources[key] = pair.Key == Address.AbsoluteUri
                ? RebasePage(pair.Value, oldBase, newBase, scrollbarCss, selectionCss, gateFirstPaint ? result.FirstPaintStyleId : null) : pair.Value;
        }
        foreach (var pair in _links) result._links.Add(pair.Key.Replace(oldBase, newBase, StringComparison.Ordinal), pair.Value);
        // Loaded remote images become local resources while they fit the
        // presentation limit; the others stay blocked.
        foreach (var pair in _remoteImages)
        {
            var key = pair.Key.Replace(oldBase, newBase, StringComparison.Ordinal);
            // Loaded images are matched by remote address and admitted in dictionary order while
            // the byte budget holds, so a later large image may stay blocked.
            if (loaded.TryGetValue(pair.Value, out var image) && result.ByteCount + image.Bytes.Length <= MaximumPresentationBytes) result._resources[key] = image;
            else result._remoteImages[key] = pair.Value;
        }
        // Recomputed from the remote entries that are still blocked.
        result.HasBlockedImages = result._remoteImages.Count > 0;
        return result;
    }
    /// <summary>
    /// Segments[^2] is the random folder segment, for example "3f2a…/" becomes
    /// "selvenex-before-paint-3f2a…", so each clone gets its own id.
    /// </summary>
    internal string FirstPaintStyleId => "selvenex-before-paint-" + Address.Segments[^2].TrimEnd('/');
    /// <summary>
    /// Applies rebasing, style swaps and the optional first-paint gate to the serialized page text.
    /// </summary>
    static HtmlMailResource RebasePage(HtmlMailResource page, string oldBase, string newBase, string? scrollbarCss, string? selectionCss, string? gateId)
    {
        var html = System.Text.Encoding.UTF8.GetString(page.Bytes).Replace(oldBase, newBase, StringComparison.Ordinal);
        html = ReplaceHostStyle(html, DefaultScrollbarCss, scrollbarCss);
        html = ReplaceHostStyle(html, DefaultSelectionCss, selectionCss);
        // Inserted before the last closing html tag, this keeps the root fully transparent while
        // present; the clone-specific id lets the style be found.
        if (gateId is not null) html = html.Insert(html.LastIndexOf("</html>", StringComparison.Ordinal), "<style id=\"" + gateId + "\">:root{opacity:0!important}</style>");
        return new HtmlMailResource(System.Text.Encoding.UTF8.GetBytes(html), page.ContentType, 0);
    }
    // Reader chrome uses plain locked-down CSS. Do not add a script path or
    // trust a sentinel; replacing it affects only the local cloned wrapper.
    static readonly string DefaultScrollbarCss = HtmlReaderScrollbarStyles.Css(HtmlReaderScrollbarStyles.Light);
    static readonly string DefaultSelectionCss = HtmlTextSelectionPalette.Default.Css;
    static readonly IReadOnlyDictionary<Uri, HtmlMailResource> NoNewImages = new
        Dictionary<Uri, HtmlMailResource>();
    /// <summary>
    /// Searches from the end because the host styles were appended last, so a message style with
    /// identical text is never swapped; when the default text is gone, the page is left unchanged.
    /// </summary>
    static string ReplaceHostStyle(string html, string fallback, string? replacement)
    {
        if (replacement is null) return html;
        var index = html.LastIndexOf(fallback, StringComparison.Ordinal);
        return index >= 0
            ? string.Concat(html.AsSpan(0, index), replacement, html.AsSpan(index + fallback.Length))
            : html;
    }
    /// <summary>
    /// For each image blocked in previous, reports it when this clone now serves it locally as a
    /// raster resource.
    /// </summary>
    internal IReadOnlyList<HtmlMailImageUpdate> LoadedImagesComparedWith(HtmlMailDocument previous)
    {
        if (MessageIdentity != previous.MessageIdentity)
            throw new InvalidOperationException("Images belong to a different message.");
        var updates = new List<HtmlMailImageUpdate>();
        var base_ = new Uri(previous.Address, ".");
        foreach (var pair in previous._remoteImages)
        {
            // Do not trust declaration order. Browser load/error messages may
            // arrive in either order; diffing removes already-applied current
            // images from the next render instead of making it depend on events.
            var relative = base_.MakeRelativeUri(new Uri(pair.Key)).OriginalString;
            var address = new Uri(Address, relative).AbsoluteUri;
            if (_resources.TryGetValue(address, out var resource) && IsRasterType(resource.ContentType))
                updates.Add(new HtmlMailImageUpdate(relative, address, resource));
        }
        return updates;
    }
    /// <summary>
    /// Throws IOException once the total written length would exceed limit: with limit 1000 and 900
    /// bytes held, a 200-byte write fails.
    /// </summary>
    sealed class LimitedImageStream(long limit) : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Length + count > limit) throw new IOException("Inline image exceeds the display limit.");
            base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (Length + buffer.Length > limit) throw new IOException("Inline image exceeds the display limit.");
            base.Write(buffer);
        }
    }
}
