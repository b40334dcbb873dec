namespace SelveNex.Intelligence;

/// <summary>Decoded local evidence for previewing a search hit.</summary>
internal sealed record RetainedSearchPreview(string Text, Reading.HtmlMailDocument? Html = null);
