/*
 * Loads and saves the AI connection settings through a store interface. One store keeps them in
 * memory; the other keeps them in a file encrypted for the current Windows user. The file store
 * runs each load and save behind one semaphore and encrypts JSON with DPAPI and fixed entropy. It
 * zeroes the plaintext buffers after use. Loading rejects files outside the size bounds and
 * decoded records with an undefined mode or a null string.
 */
using System.Security.Cryptography;

namespace SelveNex.Intelligence;

internal enum MailAiMode
{
    IxberexAI,
    OpenAIKey,
    ChatGPT
}

internal enum MailAiOperation
{
    Translate,
    Reply
}

internal interface IMailAiSettingsStore
{
    Task<MailAiSettings> LoadAsync(CancellationToken token = default);
    Task SaveAsync(MailAiSettings settings, CancellationToken token = default);
}

/// <summary>
/// One saved AI connection: the mode, the OpenAI model and key (used only in OpenAIKey mode), the
/// user's reply instructions and the language translations go to.
/// </summary>
internal sealed record MailAiSettings(
    MailAiMode Mode,
    string Model,
    string ApiKey,
    string ReplyInstructions,
    string TranslationLanguage)
{
    /// <summary>The values MailAiSettingsWindow falls back to when nothing can be read.</summary>
    internal static MailAiSettings Default { get; } = new(MailAiMode.IxberexAI, "gpt-5.4-mini", "", "", "English");
}

/// <summary>Keeps the settings for the life of the process (previews and tests).</summary>
internal sealed class MemoryMailAiSettingsStore : IMailAiSettingsStore
{
    /// <summary>
    /// Starts at the defaults and is only ever replaced as a whole record, never changed in place.
    /// </summary>
    private MailAiSettings _settings = MailAiSettings.Default;

    public Task<MailAiSettings> LoadAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The record's properties are init-only, so a volatile read or write of the reference
        // hands over a complete object without a lock.
        return Task.FromResult(Volatile.Read(ref _settings));
    }

    public Task SaveAsync(MailAiSettings settings, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        token.ThrowIfCancellationRequested();
        Volatile.Write(ref _settings, settings);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Keeps the settings, API key included, in one DPAPI-protected file of the current user. A missing
/// file reads as the defaults; the file is written beside the target and moved over it.
/// </summary>
internal sealed class ProtectedMailAiSettingsStore(string? path = null) : IMailAiSettingsStore
{
    /// <summary>
    /// 64 × 1024 = 65,536 bytes. Empty or larger files are reported as damaged before any
    /// decryption is tried.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// Protect and Unprotect must be given the same bytes, so changing this value makes every
    /// existing file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("SelveNex.MailAiSettings.v1");
    /// <summary>
    /// Resolved to a full path once at construction; a null argument uses DefaultPath.
    /// </summary>
    private readonly string _path = Path.GetFullPath(path ?? DefaultPath);
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveNex", "AI", "settings-v1.protected");

    public async Task<MailAiSettings> LoadAsync(CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A missing file is not an error; it reads as the defaults.
            if (!File.Exists(_path)) return MailAiSettings.Default;
            if (new FileInfo(_path).Length is < 1 or > MaximumBytes)
                throw new MailAiException("Saved AI settings are damaged. Re-enter them in AI settings.");
            var encrypted = await File.ReadAllBytesAsync(_path, token).ConfigureAwait(false);
            // A CryptographicException from DPAPI, such as for another user's file, propagates
            // unwrapped.
            var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                var saved = System.Text.Json.JsonSerializer.Deserialize<MailAiSettings>(plain);
                // Deserialization can leave strings null when keys are missing, and Enum.IsDefined
                // rejects a numeric mode such as 7. Both cases report damage instead of returning
                // the record.
                return saved is not null && Enum.IsDefined(saved.Mode) && saved.Model is not null && saved.ApiKey is not null
                    && saved.ReplyInstructions is not null && saved.TranslationLanguage is not null
                    ? saved
                    : throw new MailAiException("Saved AI settings are damaged. Re-enter them in AI settings.");
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(MailAiSettings settings, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The mode is checked before taking the gate, so an invalid request fails without waiting.
        if (!Enum.IsDefined(settings.Mode))
            throw new MailAiException("Choose an AI connection in AI settings.");
        await _gate.WaitAsync(token).ConfigureAwait(false);
        var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(settings);
        // A fresh name per save keeps each save's temporary file separate. The target is replaced
        // only after the full encrypted content has been written.
        var staging = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Creates the folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(staging, encrypted, token).ConfigureAwait(false);
            File.Move(staging, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            // After a successful move the staging file is gone, so this only removes leftovers
            // from a failed or cancelled write.
            if (File.Exists(staging)) File.Delete(staging);
            _gate.Release();
        }
    }
}
