/*
 * Saves and loads the chosen mail theme as a one-field JSON file. Loading turns a missing file, an
 * I/O or access error, or malformed JSON into the caller's fallback. Saving writes a temporary
 * file, moves it over the target under a lock, and reports such failures as false.
 */
using System.Security.Cryptography;

namespace SelveNex.Themes;

public enum MailThemePreference
{
    Light,
    Dark,
    NeutralLight,
    NeutralDark
}

interface IMailThemePreferenceStore
{
    MailThemePreference LoadOrDefault(MailThemePreference fallback = MailThemePreference.NeutralLight);
    bool TrySave(MailThemePreference preference);
}

/// <summary>Keeps the theme choice in a small JSON file beside the other preferences.</summary>
internal sealed class MailThemePreferenceStore : IMailThemePreferenceStore
{
    private readonly string _path;
    private readonly object _writeLock = new();

    public MailThemePreferenceStore(string? path = null)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A caller-supplied path wins; otherwise the file is theme.json in a SelveNex folder under
        // local application data.
        _path = path ?? Path.Combine(root, "SelveNex", "theme.json");
    }

    public MailThemePreference LoadOrDefault(MailThemePreference fallback = MailThemePreference.NeutralLight)
    {
        try
        {
            if (!File.Exists(_path)) return fallback;
            // A file holding JSON null falls back, and an empty or malformed file throws
            // JsonException, which is caught below. For example, {"Theme":"Dark"} returns Dark,
            // while "Purple" or lowercase "dark" fails the case-sensitive TryParse and returns the
            // fallback.
            var snapshot = System.Text.Json.JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(_path));
            // IsDefined also rejects numeric strings such as "7" that TryParse accepts.
            return snapshot?.Theme is { } name && Enum.TryParse<MailThemePreference>(name, out var theme) && Enum.IsDefined(theme)
                ? theme
                : fallback;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return fallback;
        }
    }

    public bool TrySave(MailThemePreference preference)
    {
        // This rejects values cast from undefined numbers, such as (MailThemePreference)9, before
        // the disk is touched.
        if (!Enum.IsDefined(preference)) return false;
        try
        {
            var directory = Path.GetDirectoryName(_path);
            // A path with no directory part, such as a bare file name or a root, cannot be saved
            // and reports false.
            if (string.IsNullOrWhiteSpace(directory)) return false;
            // The lock keeps two saves through this instance from writing the same temporary file
            // at once.
            lock (_writeLock)
            {
                Directory.CreateDirectory(directory);
                var temporaryPath = _path + ".tmp";
                File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(new Snapshot(preference.ToString())));
                // Replacing the file after a full write leaves the previous choice intact when
                // the write fails.
                File.Move(temporaryPath, _path, overwrite: true);
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// This serializes as {"Theme":"Dark"}, storing the name as text rather than a number.
    /// </summary>
    private sealed record Snapshot(string? Theme);
}
