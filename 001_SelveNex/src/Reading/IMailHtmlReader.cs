/*
 * Defines the contract for a mail HTML reader and a button that switches one message between theme
 * colors and the sender's own colors. The interface's default members let a reader ignore color
 * switching and printing. Buttons on the same dispatcher share one set of message keys shown in
 * original colors, so a toggle updates every loaded button showing that key and pushes the new
 * state to its reader.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SelveNex.Reading;

/// <summary>WebView2 or the controlled HTML fallback.</summary>
internal interface IMailHtmlReader : IDisposable
{
    FrameworkElement Surface { get; }
    bool IsReady { get; }
    event EventHandler<string>? Unavailable;
    event EventHandler? Ready;
    void Prewarm();
    Task ShowAsync(HtmlMailDocument document);
    Task<bool> UpdateImagesAsync(HtmlMailDocument expected, HtmlMailDocument updated);
    void Clear();
    /// <summary>
    /// Sets the color mode before the document is shown, so the first render already uses it.
    /// </summary>
    Task ShowAsync(HtmlMailDocument document, bool originalColors)
    {
        SetOriginalColors(originalColors);
        return ShowAsync(document);
    }

    /// <summary>
    /// A no-op by default, so readers without color switching accept the call and ignore it.
    /// </summary>
    void SetOriginalColors(bool originalColors) { }
    void CancelPending() => Clear();
    bool TryPrint() => false;
}

/// <summary>
/// Application-owned reading flow button.
/// </summary>
internal sealed class MessageColorButton : Button
{
    /// <summary>
    /// Keyed weakly by dispatcher: each UI thread gets its own Choices, which lasts as long as that
    /// dispatcher does.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        System.Windows.Threading.Dispatcher, Choices> Sessions = new();

    readonly Choices _choices;
    string? _key;
    IMailHtmlReader? _reader;
    bool _original;

    public MessageColorButton()
    {
        _choices = Sessions.GetValue(Dispatcher, static _ => new Choices());
        Visibility = Visibility.Collapsed;
        IsEnabled = false;
        Click += (_, _) =>
        {
            // This direct call covers a button that isn't subscribed; when it is, the Changed
            // event has already synced it and this call finds nothing changed.
            if (_key is not { } key || !IsEnabled) return;
            _choices.Toggle(key);
            ChoiceChanged(key);
        };
        Loaded += (_, _) =>
        {
            // Resyncing after subscribing picks up toggles made by other buttons while this one
            // was unloaded.
            _choices.Changed += ChoiceChanged;
            if (_key is not null) ChoiceChanged(_key);
        };
        Unloaded += (_, _) => _choices.Changed -= ChoiceChanged;
    }

    /// <summary>
    /// Starts a new message: the button stays disabled until DisplayReady, and the stored mode is
    /// returned without calling the reader, leaving the caller to apply it.
    /// </summary>
    internal bool BeginDisplay(string key, IMailHtmlReader reader)
    {
        _reader = reader;
        _key = key;
        IsEnabled = false;
        _original = _choices.Originals.Contains(key);
        UpdateLabel();
        return _original;
    }

    internal void DisplayReady()
    {
        if (_key is null) return;
        IsEnabled = true;
        Visibility = Visibility.Visible;
    }

    internal void ClearDisplay()
    {
        _key = null;
        _reader = null;
        IsEnabled = false;
        Visibility = Visibility.Collapsed;
    }

    void ChoiceChanged(string key)
    {
        if (_key != key) return;
        bool current = _choices.Originals.Contains(key);
        // Skipping an unchanged state avoids a second SetOriginalColors call when both the event
        // and the click handler deliver the same toggle.
        if (_original == current) return;
        _original = current;
        UpdateLabel();
        _reader?.SetOriginalColors(current);
    }

    void UpdateLabel()
    {
        string label = _original ? "Use theme colors" : "Show original colors";
        Content = label;
        ToolTip = _original
            ? "Follow the app theme for this message"
            : "Use the sender’s colors for this message";
        AutomationProperties.SetName(this, label);
    }

    sealed class Choices
    {
        public event Action<string>? Changed;

        public void Toggle(string key)
        {
            // Remove fails only when the key is absent, so one call flips membership; keys match
            // case-sensitively.
            if (!Originals.Remove(key)) Originals.Add(key);
            Changed?.Invoke(key);
        }

        public readonly HashSet<string> Originals = new(StringComparer.Ordinal);
    }
}
