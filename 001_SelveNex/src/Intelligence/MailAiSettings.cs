namespace SelveNex.Intelligence;

internal enum MailAiMode
{
    IxberexAI,
    OpenAIKey,
    ChatGPT
}

/// <summary>
/// AI tasks that settings may route per mode.
/// </summary>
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
