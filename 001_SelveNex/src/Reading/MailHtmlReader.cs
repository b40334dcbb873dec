/*
 * Shows prepared HTML mail documents in a WebView2 composition control hosted in this Grid, with
 * the browser created once and lazily on first use. ShowAsync prepares a document on the thread
 * pool while the browser initializes, then permits exactly one navigation to that document's
 * address. Every web request is answered from in-memory resources or refused with a 403. On
 * completion the chrome palette and body colours are patched in before the page is revealed and
 * Ready fires. A generation counter lets each await detect that ShowAsync, Clear or Dispose has
 * superseded it. Revision counters let repeated theme changes collapse into one queued reapply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SelveNex.Reading;

internal sealed class MailHtmlReader : Grid, IMailHtmlReader, IDisposable
{
    /// <summary>
    /// Serializes ApplyBodyAppearanceAsync so that the navigation-completed path and queued theme
    /// changes never interleave their media emulation and patch scripts.
    /// </summary>
    private readonly SemaphoreSlim _bodyAppearanceGate = new(1, 1);
    /// <summary>
    /// Maps an image address to the in-memory resource that the request handler serves for GET
    /// requests; addresses staged for a patch that fails are removed again.
    /// </summary>
    private readonly Dictionary<string, HtmlMailResource> _imageResources = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an image slot to the address the page currently shows for it, so a later update
    /// replaces that address instead of the slot's original relative URL.
    /// </summary>
    private readonly Dictionary<string, string> _imageSlots = new(StringComparer.Ordinal);
    /// <summary>
    /// While this operation is pending, further body colour changes only bump _bodyRevision, and
    /// the queued run picks them up.
    /// </summary>
    private DispatcherOperation? _bodyAppearanceOperation;
    /// <summary>
    /// Bumped on every body colour change; ApplyBodyAppearanceAsync compares it across awaits to
    /// detect that it applied stale colours.
    /// </summary>
    private long _bodyRevision;
    private bool _originalColors;
    /// <summary>
    /// Last prefers-color-scheme value sent through DevTools; it is null until the first emulation,
    /// so the first apply always sends one.
    /// </summary>
    private bool? _emulatedDark;
    /// <summary>
    /// _needsPaintGateRemoval means the prepared document carries a first-paint gate that the body
    /// patch must remove; _bodyWasAdapted means the page holds dark adaptation, so switching back
    /// to light still has to run the patch.
    /// </summary>
    private bool _needsPaintGateRemoval, _bodyWasAdapted;
    private WebView2CompositionControl? _browser;
    private HtmlMailDocument? _document;
    private HtmlMailDocument? _navigationDocument;
    /// <summary>
    /// Set once by EnsureAsync, so every caller awaits the same browser setup.
    /// </summary>
    private Task? _initializing;
    /// <summary>
    /// _allowedNavigation is the single URI that NavigationStarting lets through, and it is cleared
    /// once used; _initializationError is surfaced by ShowAsync when the browser could not be
    /// created.
    /// </summary>
    private string? _initializationError, _allowedNavigation;
    /// <summary>
    /// Id of the permitted navigation; NavigationCompleted ignores completions that carry any other
    /// id.
    /// </summary>
    private ulong? _navigationId;
    /// <summary>
    /// _navigationPaletteRevision is the chrome palette revision baked into the prepared document,
    /// so completion can tell whether scrollbar colours changed while the page loaded.
    /// </summary>
    private long _generation, _navigationPaletteRevision;
    private bool _disposed;
    private readonly Func<Task<CoreWebView2Environment>> _environment;
    private readonly Action<Uri> _openLink;
    private DispatcherOperation? _chromePaletteOperation;
    /// <summary>
    /// Bumped on each chrome palette change and compared across awaits in the same way as
    /// _bodyRevision.
    /// </summary>
    private long _chromePaletteRevision;

    /// <summary>
    /// Body colours follow theme resources bound in the constructor, and any change routes to
    /// BodyAppearanceChanged.
    /// </summary>
    internal static readonly DependencyProperty BodyCanvasProperty = BodyColorProperty("BodyCanvas", Colors.White);
    internal static readonly DependencyProperty BodyTextProperty = BodyColorProperty("BodyText", Color.FromRgb(23, 43, 58));
    internal static readonly DependencyProperty BodyLinkProperty = BodyColorProperty("BodyLink", Color.FromRgb(0x62, 0xB8, 0xEE));
    /// <summary>
    /// Scrollbar and selection colours route to ChromePaletteChanged instead; their defaults are
    /// the light scrollbar style and the default selection palette.
    /// </summary>
    internal static readonly DependencyProperty ScrollTrackColorProperty =
        ColorProperty("ScrollTrackColor", HtmlReaderScrollbarStyles.Light.Track);
    internal static readonly DependencyProperty ScrollThumbColorProperty =
        ColorProperty("ScrollThumbColor", HtmlReaderScrollbarStyles.Light.Thumb);
    internal static readonly DependencyProperty ScrollThumbHoverColorProperty =
        ColorProperty("ScrollThumbHoverColor", HtmlReaderScrollbarStyles.Light.Hover);
    internal static readonly DependencyProperty ScrollThumbPressedColorProperty =
        ColorProperty("ScrollThumbPressedColor", HtmlReaderScrollbarStyles.Light.Pressed);
    internal static readonly DependencyProperty TextSelectionFillProperty =
        ColorProperty("TextSelectionFill", HtmlTextSelectionPalette.Default.Fill);
    internal static readonly DependencyProperty TextSelectionForegroundProperty =
        ColorProperty("TextSelectionForeground", HtmlTextSelectionPalette.Default.Foreground);
    private Color BodyCanvas => (Color)GetValue(BodyCanvasProperty);
    /// <summary>
    /// Weighted luma whose weights sum to 1000, so 128000 means an average brightness below 128.
    /// For example, (23,43,58) gives 6877+25241+6612 = 38730, which is dark; white gives 255000,
    /// which is light.
    /// </summary>
    private bool DarkCanvas =>
        299 * BodyCanvas.R + 587 * BodyCanvas.G + 114 * BodyCanvas.B < 128_000;
    /// <summary>
    /// Dark adaptation applies only when the user has not asked for original colours and high
    /// contrast is off.
    /// </summary>
    private bool AdaptDarkBody => !_originalColors && !SystemParameters.HighContrast && DarkCanvas;

    /// <summary>
    /// Native colour behind the page before and during paint: the high-contrast window colour,
    /// white for original colours, or otherwise the reading pane canvas. The three-argument
    /// FromArgb makes it opaque.
    /// </summary>
    private System.Drawing.Color BodyBackdrop
    {
        get
        {
            var value = SystemParameters.HighContrast ? SystemColors.WindowColor
                : _originalColors ? Colors.White : BodyCanvas;
            return System.Drawing.Color.FromArgb(value.R, value.G, value.B);
        }
    }

    private static DependencyProperty BodyColorProperty(string name, Color fallback) =>
        DependencyProperty.Register(name, typeof(Color), typeof(MailHtmlReader),
            new PropertyMetadata(fallback, (owner, _) => ((MailHtmlReader)owner).BodyAppearanceChanged()));

    /// <summary>
    /// Resource references let a theme switch update these properties, which raises
    /// BodyAppearanceChanged.
    /// </summary>
    private void BindBodyPalette()
    {
        SetResourceReference(BodyCanvasProperty, "Mail.Color.ReadingPane");
        SetResourceReference(BodyTextProperty, "Mail.Color.Text");
        SetResourceReference(BodyLinkProperty, "Mail.Color.Unread");
    }

    public void SetOriginalColors(bool originalColors)
    {
        // Returns early on an unchanged value so that no revision bump or reapply happens.
        if (_originalColors == originalColors) return;
        _originalColors = originalColors;
        BodyAppearanceChanged();
    }

    private void UpdateBodyBackdrop()
    {
        if (_browser is not null) _browser.DefaultBackgroundColor = BodyBackdrop;
    }

    private void BodyAppearanceChanged()
    {
        // The revision is bumped before any early return, so an apply already in flight sees the
        // change and loops.
        _bodyRevision++;
        if (_disposed) return;
        // Before the page is ready only the native backdrop changes; the NavigationCompleted
        // handler applies the body styles itself.
        if (!IsReady) { UpdateBodyBackdrop(); return; }
        if (_bodyAppearanceOperation?.Status == DispatcherOperationStatus.Pending ||
            Dispatcher.HasShutdownStarted) return;
        // Render priority folds several property changes from one theme switch into a single
        // apply. The field is cleared first so that changes arriving during the await can queue a
        // fresh run.
        _bodyAppearanceOperation = Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(async () =>
        {
            _bodyAppearanceOperation = null;
            if (IsReady) await ApplyBodyAppearanceAsync();
        }));
    }

    /// <summary>
    /// Returns true only once the page shows the colours of the latest revision. It returns false
    /// if the page was replaced, an await was superseded, or a script failed.
    /// </summary>
    internal async Task<bool> ApplyBodyAppearanceAsync()
    {
        // Captured before waiting on the gate, so a ShowAsync that runs during the wait makes this
        // call bail out.
        var generation = _generation;
        await _bodyAppearanceGate.WaitAsync();
        try
        {
            if (_disposed || generation != _generation
                || _navigationDocument is not { } navigation || Core is not { } core
                || core.Source != navigation.Address.AbsoluteUri)
                return false;
            // Repeats while colours keep changing mid-await, so the last patch applied matches the
            // current revision.
            while (!_disposed && generation == _generation && core.Source == navigation.Address.AbsoluteUri)
            {
                var revision = _bodyRevision;
                var dark = AdaptDarkBody;
                // In high contrast the body is not adapted, but the page is still told to prefer
                // dark when the canvas is dark.
                var preferDark = dark || SystemParameters.HighContrast && DarkCanvas;
                // Emulation is a DevTools round trip, so it is sent only when the preferred scheme
                // changes.
                if (_emulatedDark != preferDark)
                {
                    var mode = preferDark ? "dark" : "light";
                    await core.CallDevToolsProtocolMethodAsync("Emulation.setEmulatedMedia",
                        System.Text.Json.JsonSerializer.Serialize(new
                        {
                            features = new[] { new { name = "prefers-color-scheme", value = mode } }
                        }));
                    _emulatedDark = preferDark;
                    if (_disposed || generation != _generation || core.Source != navigation.Address.AbsoluteUri)
                        return false;
                    // The colours changed during the emulation call, so the loop recomputes the
                    // mode from scratch.
                    if (revision != _bodyRevision) continue;
                }
                // A light page that was never adapted and has no gate has nothing to patch, so
                // only the backdrop is refreshed.
                if (!dark && !_bodyWasAdapted && !_needsPaintGateRemoval)
                {
                    UpdateBodyBackdrop();
                    return true;
                }
                // The patch's boolean result decides whether the first-paint style element is
                // removed. The id is JSON-serialized so it becomes a valid JavaScript string
                // literal.
                var script = HtmlReaderBodyStyles.Patch(navigation.Address.AbsoluteUri, revision, dark, BodyCanvas,
                    (Color)GetValue(BodyTextProperty), (Color)GetValue(BodyLinkProperty));
                var id = System.Text.Json.JsonSerializer.Serialize(navigation.FirstPaintStyleId);
                var remove = $"(() => {{ if (!({script})) return false; document.getElementById({id})?.remove(); return true; }})()";
                var adapted = await core.ExecuteScriptAsync(remove);
                // ExecuteScriptAsync returns JSON, so only the literal true counts as success.
                if (adapted != "true" || _disposed || generation != _generation) return false;
                _needsPaintGateRemoval = false;
                _bodyWasAdapted = dark;
                // If colours changed while the script ran, the loop applies again with the new
                // revision.
                if (revision == _bodyRevision)
                {
                    UpdateBodyBackdrop();
                    return true;
                }
            }
            return false;
        }
        catch (Exception)
        { return false; }
        finally { _bodyAppearanceGate.Release(); }
    }

    internal CoreWebView2? Core => _browser?.CoreWebView2;

    /// <param name="environment">Null creates the WebView2 environment on demand.</param>
    /// <param name="openLink">Null opens the link through <see cref="MailReaderLinks"/>.</param>
    internal MailHtmlReader(string? userDataFolder = null, Func<Task<CoreWebView2Environment>>? environment = null,
        Action<Uri>? openLink = null)
    {
        // The default factory creates an environment in the given or default profile folder; the
        // default opener routes through MailReaderLinks.
        _environment = environment ?? (() => CreateEnvironmentAsync(userDataFolder));
        _openLink = openLink ?? (address => MailReaderLinks.TryOpen(address.AbsoluteUri));
        // Binding can raise change callbacks at once; with no browser yet, they only bump
        // revisions.
        BindChromePalette();
        BindBodyPalette();
    }

    /// <summary>
    /// The profile lives under local application data unless a folder is given, and single sign-on
    /// with the OS primary account is off.
    /// </summary>
    internal static Task<CoreWebView2Environment> CreateEnvironmentAsync(string? userDataFolder) =>
        CoreWebView2Environment.CreateAsync(null, userDataFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveNex", "HtmlReader"),
            new CoreWebView2EnvironmentOptions
            {
                AllowSingleSignOnUsingOSPrimaryAccount = false,
                IsCustomCrashReportingEnabled = true
            });

    internal event EventHandler<string>? Unavailable;
    internal event EventHandler? Ready;
    internal bool IsReady { get; private set; }
    FrameworkElement IMailHtmlReader.Surface => this;
    bool IMailHtmlReader.IsReady => IsReady;
    event EventHandler<string>? IMailHtmlReader.Unavailable
    {
        add => Unavailable += value;
        remove => Unavailable -= value;
    }
    event EventHandler? IMailHtmlReader.Ready
    {
        add => Ready += value;
        remove => Ready -= value;
    }
    void IMailHtmlReader.Prewarm() => Prewarm();
    Task IMailHtmlReader.ShowAsync(HtmlMailDocument document) => ShowAsync(document);
    Task<bool> IMailHtmlReader.UpdateImagesAsync(HtmlMailDocument expected, HtmlMailDocument updated) =>
        UpdateImagesAsync(expected, updated);
    Task IMailHtmlReader.ShowAsync(HtmlMailDocument document, bool originalColors) =>
        ShowAsync(document, originalColors);
    void IMailHtmlReader.Clear() => Clear();

    /// <summary>
    /// Printing is offered only while a page is displayed; a failure to show the print UI returns
    /// false.
    /// </summary>
    bool IMailHtmlReader.TryPrint()
    {
        if (_disposed || !IsReady || Core is not { } core) return false;
        try { core.ShowPrintUI(); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Fire-and-forget; initialization stores its own failure instead of throwing.
    /// </summary>
    internal void Prewarm() => _ = PrewarmAsync();

    internal Task PrewarmAsync()
    {
        // WebView2 needs the control in a live visual tree with a presentation source, so
        // prewarming waits until it is loaded.
        if (_disposed || !IsLoaded || PresentationSource.FromVisual(this) is null)
            return Task.CompletedTask;
        return EnsureAsync();
    }

    internal async Task ShowAsync(HtmlMailDocument document, bool originalColors = false)
    {
        _document = document;
        // The new generation makes every pending await from the previous document bail out.
        var generation = ++_generation;
        _navigationId = null;
        _navigationDocument = null;
        _allowedNavigation = null;
        // Image maps belong to the previous document and must not serve the new one.
        _imageResources.Clear();
        _imageSlots.Clear();
        // While IsReady is false, context menus, link opening, image updates and printing are all
        // refused.
        IsReady = false;
        // Set directly without BodyAppearanceChanged, because the completion handler applies
        // appearance for the new page.
        _originalColors = originalColors;
        UpdateBodyBackdrop();
        // Hides the old page while the next one loads.
        if (_browser is not null) _browser.Visibility = Visibility.Collapsed;
        // Without a presentation source the document is remembered but nothing is navigated.
        if (PresentationSource.FromVisual(this) is null) return;

        // Dependency properties are read here on the UI thread and passed as snapshots to
        // PrepareDisplay on the thread pool.
        var palette = ScrollbarPalette;
        var selection = TextSelectionPalette;
        var paletteRevision = _chromePaletteRevision;
        var gateFirstPaint = AdaptDarkBody;
        // Preparation runs concurrently with browser initialization.
        var preparing = Task.Run(() => document.PrepareDisplay(palette, selection, gateFirstPaint));
        try
        {
            await EnsureAsync();
            var prepared = await preparing;
            if (_disposed || generation != _generation) return;
            // A null core means initialization failed; its stored reason is reported when anyone
            // listens.
            if (_browser?.CoreWebView2 is not { } core)
            {
                if (_initializationError is { } reason && Unavailable is { } notify)
                    notify(this, reason);
                return;
            }
            _navigationDocument = prepared;
            // A document prepared with a first-paint gate needs the body patch to remove it, even
            // if colours change before completion.
            _needsPaintGateRemoval = gateFirstPaint;
            _bodyWasAdapted = false;
            _navigationPaletteRevision = paletteRevision;
            // Set before Navigate so that NavigationStarting recognizes and admits this URI.
            _allowedNavigation = prepared.Address.AbsoluteUri;
            core.Navigate(_allowedNavigation);
        }
        catch (Exception)
        {
            // Preparation or initialization failures fall back to text only if this is still the
            // current document.
            if (!_disposed && generation == _generation)
                Unavailable?.Invoke(this, "HTML could not be displayed. Showing the text version.");
        }
    }

    internal void Clear()
    {
        // The bumped generation makes in-flight shows, image updates and appearance applies give
        // up.
        _generation++;
        _document = null;
        _navigationDocument = null;
        _allowedNavigation = null;
        _navigationId = null;
        IsReady = false;
        CancelChromePaletteUpdate();
        _imageResources.Clear();
        _imageSlots.Clear();
        if (_browser is null) return;
        _browser.Visibility = Visibility.Collapsed;
        // Stop can throw once the core is gone; those two exception types are swallowed.
        try { _browser.CoreWebView2?.Stop(); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// Swaps image addresses inside the live page without renavigating; the caller must pass the
    /// document last shown or updated as expected.
    /// </summary>
    internal async Task<bool> UpdateImagesAsync(HtmlMailDocument expected, HtmlMailDocument updated)
    {
        // Proceeds only when the page is ready, still at the prepared address, and both documents
        // describe the same message.
        if (_disposed || !IsReady || _document != expected || _navigationDocument is not { } navigation
            || _browser?.CoreWebView2 is not { } core || core.Source != navigation.Address.AbsoluteUri
            || expected.MessageIdentity != updated.MessageIdentity) return false;
        var generation = _generation;
        var images = updated.LoadedImagesComparedWith(expected);
        // Each replacement maps the address now in the page to the new one. On a slot's first
        // update that is the slot resolved against the document address; afterwards it is the
        // address recorded by the previous update.
        var replacements = images.Select(image => new
        {
            from = _imageSlots.TryGetValue(image.Slot, out var previous) ? previous
                : new Uri(navigation.Address, image.Slot).AbsoluteUri,
            to = image.Address
        }).ToArray();
        // Only addresses new to the resource map are staged, so a failed patch removes just those.
        var staged = images.Where(image => !_imageResources.ContainsKey(image.Address))
            .Select(image => image.Address).ToArray();
        // Resources are registered before the script runs, so the request handler can serve them
        // when the page fetches the new sources.
        foreach (var image in images) _imageResources[image.Address] = image.Resource;
        var patch = System.Text.Json.JsonSerializer.Serialize(new { address = navigation.Address.AbsoluteUri, replacements });
        // The script checks the location, rewrites img src and background attributes, replaces
        // text in inline styles and style elements, and then restores the scroll position.
        var script = "(() => { const patch=" + patch + @";if (location.href !== patch.address) return false;
const replacements = new Map(patch.replacements.map(x => [x.from, x.to]));
const x = scrollX, y = scrollY;
for (const image of document.images) {
    const source = image.getAttribute('src');
    if (replacements.has(source)) image.setAttribute('src', replacements.get(source));
}
for (const element of document.querySelectorAll('[background]')) {
    const source = element.getAttribute('background');
    if (replacements.has(source)) element.setAttribute('background', replacements.get(source));
}
const replace = value => {
    for (const [from, to] of replacements) value = value.split(from).join(to);
    return value;
};
for (const element of document.querySelectorAll('[style]')) {
    const before = element.getAttribute('style'), after = replace(before);
    if (after !== before) element.setAttribute('style', after);
}
for (const style of document.querySelectorAll('style')) {
    const before = style.textContent, after = replace(before);
    if (after !== before) style.textContent = after;
}
scrollTo(x, y);
return true;
})()";
        var succeeded = false;
        try
        {
            var result = await core.ExecuteScriptAsync(script);
            if (_disposed || generation != _generation || _document != expected || core.Source !=
                navigation.Address.AbsoluteUri || result != "true") return false;
            foreach (var image in images)
            {
                // Drops the slot's previous address so the map keeps only current addresses.
                if (_imageSlots.TryGetValue(image.Slot, out var previous)) _imageResources.Remove(previous);
                _imageSlots[image.Slot] = image.Address;
            }
            // The updated document becomes the expected one for the next update.
            _document = updated;
            succeeded = true;
            return true;
        }
        catch (Exception) { return false; }
        finally
        {
            // Rolls back only when no Clear or ShowAsync has already reset the maps.
            if (!succeeded && generation == _generation && _document == expected)
            {
                foreach (var address in staged) _imageResources.Remove(address);
            }
        }
    }

    /// <summary>
    /// InitializeAsync catches its own exceptions, so a failed setup still completes, is cached,
    /// and is not retried; Core then stays null.
    /// </summary>
    private Task EnsureAsync() => _initializing ??= InitializeAsync();

    private async Task InitializeAsync()
    {
        try
        {
            // The browser is added hidden with the body backdrop before the environment exists.
            _browser = new WebView2CompositionControl { Visibility = Visibility.Collapsed, DefaultBackgroundColor = BodyBackdrop };
            AutomationProperties.SetName(_browser, "Formatted message body");
            Children.Add(_browser);
            var environment = await _environment();
            if (_disposed) return;
            var options = environment.CreateCoreWebView2ControllerOptions();
            // InPrivate mode keeps browsing data out of the on-disk profile.
            options.IsInPrivateModeEnabled = true;
            await _browser.EnsureCoreWebView2Async(environment, options);
            if (_disposed) return;
            var core = _browser.CoreWebView2;
            var s = core.Settings;
            // Page scripting, host bridges, DevTools, dialogs and browser shortcuts are off;
            // default context menus stay on only so that the handler below can filter them.
            s.IsScriptEnabled = false;
            s.IsWebMessageEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.AreDevToolsEnabled = false;
            s.AreDefaultScriptDialogsEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.AreDefaultContextMenusEnabled = true;
            core.ContextMenuRequested += (_, args) =>
            {
                // Suppresses the menu entirely while no page is shown or the control is not
                // hit-testable.
                if (_disposed || !IsReady || !IsHitTestVisible)
                {
                    args.Handled = true;
                    return;
                }
                // Iterates backwards so that RemoveAt keeps the remaining indices valid; only copy
                // and selectAll survive.
                for (var i = args.MenuItems.Count - 1; i >= 0; i--)
                {
                    var name = args.MenuItems[i].Name;
                    if (!name.Equals("copy", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("selectAll",
                            StringComparison.OrdinalIgnoreCase))
                        args.MenuItems.RemoveAt(i);
                }
                if (args.MenuItems.Count == 0) args.Handled = true;
            };
            s.IsStatusBarEnabled = false;
            s.IsBuiltInErrorPageEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            core.IsMuted = true;
            // The wildcard filter over all contexts and source kinds sends every request to the
            // handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += (_, e) =>
            {
                // A GET for a registered image is served first; otherwise the navigation document
                // may resolve the method and URI; anything else gets an empty 403.
                var resource = e.Request.Method == "GET"
                    && _imageResources.TryGetValue(e.Request.Uri, out var image) ? image
                    : _navigationDocument?.TryResolve(e.Request.Method, e.Request.Uri,
                        out var document) == true ? document : null;
                // Every response forbids caching and sniffing, and its content security policy
                // allows only inline styles and same-origin images inside a sandbox.
                e.Response = environment.CreateWebResourceResponse(
                    new MemoryStream(resource?.Bytes ?? Array.Empty<byte>(), writable: false),
                    resource is null ? 403 : 200, resource is null ? "Blocked" : "OK",
                    "Content-Type: " + (resource?.ContentType ?? "text/plain") + "\r\n" +
                    "Cache-Control: no-store\r\n" +
                    "X-Content-Type-Options: nosniff\r\n" +
                    "Content-Security-Policy: default-src 'none'; script-src 'none'; " +
                    "style-src 'unsafe-inline'; img-src 'self'; font-src 'none'; connect-src 'none'; " +
                    "frame-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'; " +
                    "sandbox allow-same-origin");
            };
            core.NavigationStarting += (_, e) =>
            {
                // Admits the URI set by ShowAsync exactly once and records its navigation id.
                if (_allowedNavigation == e.Uri)
                {
                    _allowedNavigation = null;
                    _navigationId = e.NavigationId;
                    return;
                }
                e.Cancel = true;
                // All other navigations are cancelled; user clicks that are not redirects are
                // offered to the external link opener.
                if (e.IsUserInitiated && !e.IsRedirected) OpenExternalLink(e.Uri);
            };
            // Frames and downloads are cancelled, new windows are handled here, and permissions
            // are denied without being saved.
            core.FrameNavigationStarting += (_, e) => e.Cancel = true;
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (e.IsUserInitiated) OpenExternalLink(e.Uri);
            };
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) =>
            {
                e.State = CoreWebView2PermissionState.Deny;
                e.SavesInProfile = false;
            };
            core.NavigationCompleted += async (_, e) =>
            {
                // Ignores completions from earlier or foreign navigations.
                if (_navigationDocument is null || e.NavigationId != _navigationId
                    || core.Source != _navigationDocument.Address.AbsoluteUri) return;
                if (e.IsSuccess)
                {
                    var generation = _generation;
                    // Reapplies scrollbar colours if the palette changed while the page loaded.
                    if (_navigationPaletteRevision != _chromePaletteRevision)
                        await ApplyChromePaletteAsync();
                    // Checks again after the await, because a new show or clear may have happened
                    // in the meantime.
                    if (_disposed || generation != _generation || _navigationDocument is null
                        || e.NavigationId != _navigationId || core.Source != _navigationDocument.Address.AbsoluteUri)
                        return;
                    if (!await ApplyBodyAppearanceAsync())
                    {
                        if (!_disposed && generation == _generation)
                            Unavailable?.Invoke(this, "HTML appearance could not be prepared. Showing the text version.");
                        return;
                    }
                    if (_disposed || generation != _generation) return;
                    // The page is revealed only after the body appearance has been applied, so no
                    // unstyled frame shows.
                    IsReady = true;
                    _browser!.Visibility = Visibility.Visible;
                    Ready?.Invoke(this, EventArgs.Empty);
                }
                else
                    Unavailable?.Invoke(this, "HTML could not be displayed. Showing the text version.");
            };
            // A browser process failure hides the page and falls back to text.
            core.ProcessFailed += (_, _) =>
            {
                IsReady = false;
                _browser!.Visibility = Visibility.Collapsed;
                Unavailable?.Invoke(this, "HTML reader stopped. Showing the text version.");
            };
        }
        catch (Exception)
        {
            // Every initialization exception is turned into this message, which ShowAsync
            // surfaces.
            _initializationError = "HTML reader unavailable. Install Microsoft Edge WebView2 Runtime to view " +
                "formatted messages. Showing the text version.";
        }
    }

    private void OpenExternalLink(string uri)
    {
        // Links open only from a displayed, interactive page, and only when the document resolves
        // the URI to an address.
        if (_disposed || !IsReady || !IsHitTestVisible
            || _navigationDocument is not { } document
            || _browser?.CoreWebView2?.Source != document.Address.AbsoluteUri
            || !document.TryResolveLink(uri, out var address)) return;
        _openLink(address);
    }

    public void Dispose()
    {
        // Repeated calls do nothing; Clear bumps the generation so that in-flight work bails out.
        if (_disposed) return;
        _disposed = true;
        Clear();
        _browser?.Dispose();
        Children.Clear();
    }

    /// <summary>
    /// Reads current property values on each access, so callers must be on the UI thread.
    /// </summary>
    internal HtmlScrollbarPalette ScrollbarPalette => new(
        (Color)GetValue(ScrollTrackColorProperty),
        (Color)GetValue(ScrollThumbColorProperty),
        (Color)GetValue(ScrollThumbHoverColorProperty),
        (Color)GetValue(ScrollThumbPressedColorProperty));

    internal HtmlTextSelectionPalette TextSelectionPalette => new(
        (Color)GetValue(TextSelectionFillProperty),
        (Color)GetValue(TextSelectionForegroundProperty));

    private static DependencyProperty ColorProperty(string name, Color fallback) =>
        DependencyProperty.Register(name, typeof(Color), typeof(MailHtmlReader),
            new PropertyMetadata(fallback, (owner, _) => ((MailHtmlReader)owner).ChromePaletteChanged()));

    private void BindChromePalette()
    {
        SetResourceReference(ScrollTrackColorProperty, "Mail.Color.ScrollTrack");
        SetResourceReference(ScrollThumbColorProperty, "Mail.Color.ScrollThumb");
        SetResourceReference(ScrollThumbHoverColorProperty, "Mail.Color.ScrollThumbHover");
        SetResourceReference(ScrollThumbPressedColorProperty, "Mail.Color.ScrollThumbPressed");
        SetResourceReference(TextSelectionFillProperty, "Mail.Color.TextSelection");
        SetResourceReference(TextSelectionForegroundProperty, "Mail.Color.TextSelectionForeground");
    }

    private void ChromePaletteChanged()
    {
        _chromePaletteRevision++;
        // Without a core there is no page to patch; the revision bump alone lets
        // NavigationCompleted notice the change.
        if (_disposed || _browser?.CoreWebView2 is null || _chromePaletteOperation?.Status == DispatcherOperationStatus.Pending
            || Dispatcher.HasShutdownStarted) return;
        _chromePaletteOperation = Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(async () =>
        {
            _chromePaletteOperation = null;
            await ApplyChromePaletteAsync();
        }));
    }

    private void CancelChromePaletteUpdate()
    {
        // Drops a queued palette apply for a page that is being cleared.
        _chromePaletteOperation?.Abort();
        _chromePaletteOperation = null;
    }

    /// <summary>
    /// Tries up to three times while the palette keeps changing mid-script. For example, it reads
    /// revision 5, a change makes it 6, the retry applies 6, and if that stays stable it returns
    /// true.
    /// </summary>
    internal async Task<bool> ApplyChromePaletteAsync()
    {
        if (_disposed || _navigationDocument is not { } navigation
            || _browser?.CoreWebView2 is not { } core || core.Source != navigation.Address.AbsoluteUri) return false;
        var generation = _generation;
        try
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var revision = _chromePaletteRevision;
                var script = HtmlReaderScrollbarStyles.Patch(
                    navigation.Address.AbsoluteUri, revision, ScrollbarPalette, TextSelectionPalette);
                var result = await core.ExecuteScriptAsync(script);
                if (_disposed || generation != _generation || core.Source != navigation.Address.AbsoluteUri
                    || result != "true") return false;
                if (revision == _chromePaletteRevision) return true;
            }
            // The palette is still changing, so another apply is queued and true is returned
            // without waiting for it.
            ChromePaletteChanged();
            return true;
        }
        catch (Exception)
        { return false; }
    }

}
