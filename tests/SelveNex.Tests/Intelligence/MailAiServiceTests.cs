/*
 * Runs the mail AI service's translation and reply drafting in three setups: the user's own API
 * key, a signed-in account with responder permission, and failure cases. Keys come from a test key
 * route, which can also attach a control word that makes later requests fail in a chosen way.
 * Settings live in an in-memory store. Every request carries the same German message, so each
 * success must report German and return text that differs from the input. In the failure cases,
 * each error must carry the user-facing message.
 */
using System.Net.Http.Json;
using SelveNex.Accounts;
using SelveNex.Intelligence;
using SelveNex.Tests.Accounts;

namespace SelveNex.Tests.Intelligence;

/// <summary>
/// The mail AI assistant as MailApplicationServices builds it (settings store, account session,
/// responder permission), against the OpenAI and assist stand-ins.
/// </summary>
public sealed class MailAiServiceTests
{
    /// <summary>
    /// One HttpClient is shared by every key request in the class.
    /// </summary>
    private static readonly HttpClient Http = new();
    private const string German = "Guten Tag, wir haben Ihre Bestellung nicht erhalten. Bitte prüfen Sie die Lieferung und antworten Sie uns.";

    /// <summary>A key the OpenAI stand-in accepts (made by its test-only call).</summary>
    internal static async Task<string> NewApiKeyAsync(string? control = null)
    {
        using var reply = await Http.PostAsync("https://api.openai.com/_test/keys", null);
        // The new key is read from the reply's "key" field.
        var key = (await reply.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["key"];
        // A control word, when given, is registered on that key and must succeed before the key is
        // used.
        if (control is not null) (await Http.PostAsync($"https://api.openai.com/_test/keys/{key}/{control}", null)).EnsureSuccessStatusCode();
        return key;
    }

    /// <summary>
    /// Each request gets a fresh id, the fixed subject, sender and German body, and takes its reply
    /// instructions and target language from the given settings.
    /// </summary>
    private static MailAiRequest Request(MailAiOperation operation, MailAiSettings settings) =>
        new(Guid.NewGuid(), operation, "Bestellung 4711", "Anna Berg <anna@example.org>", German,
            settings.ReplyInstructions, settings.TranslationLanguage);

    private static async Task TranslateAndReplyAsync(MailAiService service)
    {
        var settings = await service.Settings.LoadAsync();
        // Both operations run with the same settings loaded from the store.
        foreach (var operation in new[] { MailAiOperation.Translate, MailAiOperation.Reply })
        {
            var result = await service.GenerateAsync(Request(operation, settings), default);
            Assert.Equal("German", result.DetectedLanguage);
            Assert.False(string.IsNullOrWhiteSpace(result.Text));
            Assert.NotEqual(German, result.Text);
            Assert.NotEmpty(result.Notes);
        }
    }

    [Fact]
    public async Task OwnKeyTranslatesAndDraftsAReply()
    {
        var store = new MemoryMailAiSettingsStore();
        await store.SaveAsync(new MailAiSettings(MailAiMode.OpenAIKey, "gpt-5.4-mini", await NewApiKeyAsync(), "Sign as the support team.", "English"));
        // No responder session is given in own-key mode.
        using var service = new MailAiService(store, new PreviewMailAccountSession(), null);
        await TranslateAndReplyAsync(service);
    }

    [Fact]
    public async Task SignedInAccountTranslatesAndDraftsAReply()
    {
        using var temp = new TempFolder();
        var (account, email, password) = await MailAccountSessionTests.SignedInAsync(temp);
        await using var _ = account;
        // The responder session and its protected refresh-token store are kept in the same temp
        // folder as the signed-in account.
        await using var responders = new SharedMailResponderSession(account, new MailOAuthTransport(responderChoice: true),
            new ProtectedMailRefreshTokenStore(temp["responders-refresh-v1.protected"], responderChoice: true));
        var store = new MemoryMailAiSettingsStore();
        // The key field is left empty. The request below fails until the responder session is
        // authorized.
        await store.SaveAsync(new MailAiSettings(MailAiMode.IxberexAI, "gpt-5.4-mini", "", "Sign as the support team.", "English"));
        using var service = new MailAiService(store, account, responders);

        // Signed in but without the AI permission, nothing is sent.
        var error = await Assert.ThrowsAsync<MailAiException>(() => service.GenerateAsync(Request(MailAiOperation.Reply, MailAiSettings.Default), default));
        Assert.Equal("Connect IxberexAI in AI settings to use translation and replies.", error.Message);
        // Authorizing with the account's credentials and profile subject grants the permission,
        // after which both operations succeed.
        await responders.AuthorizeAsync(email, password, account.Profile!.Subject, default);
        await TranslateAndReplyAsync(service);
    }

    [Theory]
    [InlineData("bad-key", "AI access needs attention. Check your connection in AI settings.")]
    [InlineData("rate-limit", "AI usage is temporarily limited. Wait before generating again.")]
    [InlineData("oversize", "The AI response was too large.")]
    [InlineData("chatgpt", "ChatGPT sign-in is awaiting OpenAI approval for SelveNex. Choose an OpenAI API key or IxberexAI in AI settings.")]
    public async Task FailuresGiveTheUsersMessage(string problem, string message)
    {
        // "bad-key" uses a key that was never issued, and "chatgpt" gets a plain key because its
        // failure comes from the mode. The other problems are control words attached to a fresh
        // key.
        var key = problem == "bad-key" ? "sk-test-unknown" : await NewApiKeyAsync(problem == "chatgpt" ? null : problem);
        // Only the chatgpt case changes the mode; the rest use own-key mode.
        var settings = new MailAiSettings(problem == "chatgpt" ? MailAiMode.ChatGPT : MailAiMode.OpenAIKey, "gpt-5.4-mini", key, "", "English");
        using var service = new MailAiService(new MemoryMailAiSettingsStore(), new PreviewMailAccountSession(), null);
        // The settings go both into the request and as the explicit third argument, while the
        // store stays empty.
        var error = await Assert.ThrowsAsync<MailAiException>(() => service.GenerateAsync(Request(MailAiOperation.Reply, settings), default, settings));
        Assert.Equal(message, error.Message);
    }
}
