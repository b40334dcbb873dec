using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelveNex.Providers;

namespace SelveNex.Workspace;

/// <summary>
/// Keeps each folder's sort in %LocalAppData%\SelveNex\folder-sort.json. Entries are keyed by a
/// hash of the mailbox id and folder path, so the file names no folder. A missing or damaged file
/// reads as no saved sort; a damaged entry is skipped.
/// </summary>
internal sealed class MailFolderSortPreferencesStore : IMailFolderSortPreferencesStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public MailFolderSortPreferencesStore(string? path = null) =>
        _path = path ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelveNex", "folder-sort.json");

    public MailFolderSort? Load(Guid mailbox, string folder)
    {
        lock (_gate)
            return Read().TryGetValue(Key(mailbox, folder), out var saved) &&
                   Enum.TryParse<MailFolderSortField>(saved.Field, out var field) && Enum.IsDefined(field)
                ? new MailFolderSort(field, saved.Descending)
                : null;
    }

    public bool TrySave(Guid mailbox, string folder, MailFolderSort sort)
    {
        lock (_gate)
        {
            try
            {
                var entries = Read();
                entries[Key(mailbox, folder)] = new Entry(sort.Field.ToString(), sort.Descending);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!);
                var temporary = _path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(entries));
                File.Move(temporary, _path, overwrite: true);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private Dictionary<string, Entry> Read()
    {
        try
        {
            if (!File.Exists(_path)) return new(StringComparer.Ordinal);
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path)) is { } saved
                ? new(saved.Where(e => e.Value?.Field is not null), StringComparer.Ordinal)
                : new(StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(StringComparer.Ordinal);
        }
    }

    private static string Key(Guid mailbox, string folder) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mailbox.ToString("N") + "\n" + folder)));

    private sealed record Entry(string Field, bool Descending);
}

/// <summary>
/// Keeps folder sorts for the life of the process, for a workspace without a local profile.
/// </summary>
internal sealed class MemoryMailFolderSortPreferencesStore : IMailFolderSortPreferencesStore
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(Guid, string), MailFolderSort> _sorts = new();

    public MailFolderSort? Load(Guid mailbox, string folder) =>
        _sorts.TryGetValue((mailbox, folder), out var sort) ? sort : null;

    public bool TrySave(Guid mailbox, string folder, MailFolderSort sort)
    {
        _sorts[(mailbox, folder)] = sort;
        return true;
    }
}
