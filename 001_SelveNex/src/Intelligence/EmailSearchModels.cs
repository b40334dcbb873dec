using SelveNex.LocalStore;

namespace SelveNex.Intelligence;

/// <summary>Stable user-facing query classes until measured AI is reliably ready.</summary>
public enum EmailSearchMode
{
    Smart,
    Exact,
    Deep
}

/// <summary>
/// What a result item is, separate from where the search runs.
/// </summary>
public enum EmailSearchTargetScope
{
    Messages,
    Threads,
    Attachments,
    People
}

/// <summary>
/// Where the search runs.
/// </summary>
public enum EmailSearchCorpusScope
{
    CurrentFolder,
    AllMail,
    AllOpenAccounts
}
