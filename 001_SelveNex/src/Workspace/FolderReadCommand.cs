using SelveNex.Providers;

namespace SelveNex.Workspace;

/// <summary>
/// Marks a whole folder read or unread through its command session: the plan is prepared, then
/// run, and each progress step and the outcome are reported as one line of text.
/// </summary>
internal static class FolderReadCommand
{
    internal static async Task<FolderActionResult> RunAsync(IFolderCommandSession session, MailMessageAction action,
        Action<string> report, CancellationToken token)
    {
        if (action is not (MailMessageAction.MarkRead or MailMessageAction.MarkUnread))
            throw new ArgumentOutOfRangeException(nameof(action));
        var state = action == MailMessageAction.MarkRead ? "read" : "unread";
        var progress = new Progress<FolderActionProgress>(p =>
            report($"{session.Folder}: {p.Completed:N0} / {p.Total:N0} · {p.Stage}"));
        var plan = await session.PrepareAsync(action, progress, token);
        try
        {
            var result = await session.ExecuteAsync(plan, progress, token);
            report(result.Succeeded
                ? $"{session.Folder}: {result.Completed:N0} messages marked {state}."
                : $"{session.Folder}: {result.Completed:N0} of {result.Total:N0} marked {state}; the rest could not be changed" +
                  (result.StopDetail is { Length: > 0 } detail ? $" ({detail})." : "."));
            return result;
        }
        finally { session.Discard(plan); }
    }
}
