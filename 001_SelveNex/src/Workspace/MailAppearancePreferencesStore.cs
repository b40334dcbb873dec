/*
 * Persists mail layout and appearance preferences as indented JSON under the user's local
 * application data folder, and reads them back with validation. LoadOrDefault turns the stored
 * enum names and numbers into a MailLayoutState. It returns MailLayoutState.ClassicBottom when the
 * file is missing, any enum field is unusable, or reading or parsing fails. TrySave and
 * TrySaveAsync stamp each request with a rising revision number, and SaveLatest writes under a
 * lock only if no newer request has been stamped since, so a burst of saves writes only the newest
 * state.
 */
using System.Text.Json;

namespace SelveNex.Workspace;

internal sealed class MailAppearancePreferencesStore : IMailAppearancePreferencesStore
{
    /// <summary>
    /// Fixed at construction; every load and save uses this one file, plus a ".tmp" sibling during
    /// writes.
    /// </summary>
    private readonly string _path;
    private readonly object _writeLock = new();
    /// <summary>
    /// Revision counter shared by both save entry points and read inside the lock to detect saves
    /// that a newer request has superseded.
    /// </summary>
    private long _latestSave;

    public MailAppearancePreferencesStore(string? path = null)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _path = path ?? Path.Combine(root, "SelveNex", "appearance.json");
    }

    public MailLayoutState LoadOrDefault()
    {
        try
        {
            if (!File.Exists(_path)) return MailLayoutState.ClassicBottom;
            var snapshot = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(_path));
            // Enum.TryParse also accepts numeric text such as "7", which parses to a value with no
            // named member, so Enum.IsDefined is checked as well. A missing name deserializes as
            // null, which TryParse rejects.
            if (snapshot is null ||
                !Enum.TryParse<ReadingPanePlacement>(snapshot.ReadingPane, out var reading) ||
                !Enum.TryParse<FolderPaneMode>(snapshot.FolderPane, out var folders) ||
                !Enum.TryParse<MessageDensity>(snapshot.Density, out var density) ||
                !Enum.TryParse<MessageSeparatorMode>(snapshot.Separators, out var separators) ||
                !Enum.IsDefined(reading) || !Enum.IsDefined(folders) || !Enum.IsDefined(density) || !Enum.IsDefined(separators))
            {
                return MailLayoutState.ClassicBottom;
            }

            // Column widths that fail their own IsValid check are dropped to null rather than
            // rejecting the whole file.
            var normalColumns = snapshot.NormalColumns is { IsValid: true } ? snapshot.NormalColumns : null;
            var maximizedColumns = snapshot.MaximizedColumns is { IsValid: true } ? snapshot.MaximizedColumns : null;
            var columns = snapshot.MessageColumns;
            // NaN or infinity falls back to 240, while finite values are clamped: 900 becomes 600
            // and 100 becomes 180.
            var expandedFolderWidth = double.IsFinite(snapshot.ExpandedFolderWidth)
                ? Math.Clamp(snapshot.ExpandedFolderWidth, 180, 600)
                : 240;
            // Preloading only counts when automatic loading of external images is also on;
            // WriteSnapshot stores the same combined value.
            bool preload = snapshot.LoadExternalImagesAutomatically && snapshot.PreloadExternalImages;
            bool trayLifecycle = snapshot.KeepRunningInTray;
            // Only multiples of 12 from 36 to 120 are kept: 96 stays 96, while 90 and 132 both
            // fall back to 84.
            var wheelSpeed = snapshot.WheelPixelsPerNotch is >= 36 and <= 120 && snapshot.WheelPixelsPerNotch % 12 == 0
                ? snapshot.WheelPixelsPerNotch
                : 84;
            return new MailLayoutState(reading, folders, density, separators,
                snapshot.PaginateMessages, snapshot.AutoFitColumns, normalColumns, maximizedColumns,
                snapshot.LoadExternalImagesAutomatically, snapshot.GetMailAtStartup, columns,
                snapshot.ShowAllMailboxes, expandedFolderWidth, preload, trayLifecycle, wheelSpeed);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable or malformed files give the default layout; other exception types still
            // propagate.
            return MailLayoutState.ClassicBottom;
        }
    }

    public bool TrySave(MailLayoutState state)
    {
        // Runs on the caller's thread but still takes the write lock, so it cannot interleave with
        // a pending asynchronous save.
        return SaveLatest(state, Interlocked.Increment(ref _latestSave));
    }

    public Task<bool> TrySaveAsync(MailLayoutState state)
    {
        // The revision is taken before Task.Run, so call order, not thread-pool scheduling,
        // decides which save is newest.
        var revision = Interlocked.Increment(ref _latestSave);
        return Task.Run(() => SaveLatest(state, revision));
    }

    private bool SaveLatest(MailLayoutState state, long revision)
    {
        lock (_writeLock)
        {
            // If saves 1 and 2 were requested and save 1 gets the lock after the counter reached
            // 2, it returns true without writing, because save 2 will write the newer state.
            if (revision != Volatile.Read(ref _latestSave)) return true;
            return WriteSnapshot(state);
        }
    }

    private bool WriteSnapshot(MailLayoutState state)
    {
        // This throw sits outside the try, so a null state propagates, or faults the task on the
        // asynchronous path.
        ArgumentNullException.ThrowIfNull(state);
        try
        {
            var directory = Path.GetDirectoryName(_path);
            // GetDirectoryName returns null for a root path, which is reported as failure instead
            // of throwing.
            if (string.IsNullOrWhiteSpace(directory)) return false;
            Directory.CreateDirectory(directory);
            // Writing the temporary file first and then moving it over the target keeps a partial
            // write from replacing the existing file.
            var temporaryPath = _path + ".tmp";
            var snapshot = new Snapshot(
                state.ReadingPane.ToString(), state.FolderPane.ToString(), state.Density.ToString(),
                state.Separators.ToString(), state.PaginateMessages, state.AutoFitColumns, state.NormalColumns,
                state.MaximizedColumns, state.LoadExternalImagesAutomatically, state.GetMailAtStartup, state.MessageColumns,
                state.ShowAllMailboxes, state.ExpandedFolderWidth, state.LoadExternalImagesAutomatically && state.PreloadExternalImages, state.KeepRunningInTray,
                state.WheelPixelsPerNotch);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(snapshot, JsonOptions));
            File.Move(temporaryPath, _path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static JsonSerializerOptions JsonOptions { get; } = new() { WriteIndented = true };

    /// <summary>
    /// Shape of the JSON file, with enums stored by name. When a property is absent,
    /// deserialization uses the parameter default, except for the four enum strings, which become
    /// null and make LoadOrDefault fall back.
    /// </summary>
    private sealed record Snapshot(
        string ReadingPane,
        string FolderPane,
        string Density,
        string Separators,
        bool PaginateMessages = false,
        bool AutoFitColumns = true,
        MailColumnWidths? NormalColumns = null,
        MailColumnWidths? MaximizedColumns = null,
        bool LoadExternalImagesAutomatically = true,
        bool GetMailAtStartup = true,
        MailMessageColumnLayout? MessageColumns = null,
        bool ShowAllMailboxes = false,
        double ExpandedFolderWidth = 240,
        bool PreloadExternalImages = false,
        bool KeepRunningInTray = false,
        int WheelPixelsPerNotch = 84);
}
