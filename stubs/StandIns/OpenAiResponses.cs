// Stands in for the OpenAI Responses API at https://api.openai.com/v1/responses, as SelveNex's
// MailAiService calls it with the user's own API key: a JSON-schema structured output
// (text.format.type "json_schema") whose object is built from the schema the request sends, with
// values computed from the request's input (the detected language, a marked translation or a reply
// drawn from the message, and a note); a schema with a string property it has no value for gets 400
// invalid_json_schema. Keys are made by a test-only call, POST /_test/keys; any
// other key gets 401. Test-only controls per key: POST /_test/keys/{key}/rate-limit makes the next
// request answer 429; POST /_test/keys/{key}/oversize pads the next answer past 512 KiB.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelveNex.StandIns;

internal sealed class OpenAiResponses : IStandIn
{
    internal const string Host = "api.openai.com";
    private static readonly object Gate = new();
    private static readonly Dictionary<string, KeyState> Keys = new(StringComparer.Ordinal);

    private sealed class KeyState
    {
        public bool RateLimitNext { get; set; }
        public bool OversizeNext { get; set; }
    }

    public void Map(WebApplication app)
    {
        var site = app.MapGroup("").RequireHost(Host);
        site.MapPost("/_test/keys", () =>
        {
            var key = "sk-test-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            lock (Gate) Keys[key] = new KeyState();
            return Results.Json(new { key });
        });
        site.MapPost("/_test/keys/{key}/{control}", (string key, string control) =>
        {
            lock (Gate)
            {
                if (!Keys.TryGetValue(key, out var state)) return Results.NotFound();
                if (control == "rate-limit") state.RateLimitNext = true;
                else if (control == "oversize") state.OversizeNext = true;
                else return Results.NotFound();
                return Results.NoContent();
            }
        });
        site.MapPost("/v1/responses", async (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            KeyState? state;
            bool limited, oversize;
            lock (Gate)
            {
                state = header.StartsWith("Bearer ", StringComparison.Ordinal) ? Keys.GetValueOrDefault(header[7..]) : null;
                limited = state?.RateLimitNext ?? false;
                oversize = state?.OversizeNext ?? false;
                if (state is not null) state.RateLimitNext = state.OversizeNext = false;
            }
            if (state is null) return Error(401, "invalid_api_key", "Incorrect API key provided.");
            if (limited) return Error(429, "rate_limit_exceeded", "Rate limit reached for requests.");
            JsonObject body;
            try { body = (JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject)!; }
            catch (JsonException) { return Error(400, "invalid_json", "The body is not valid JSON."); }
            if (body?["model"]?.GetValue<string>() is not { Length: > 0 } model || body["input"]?.GetValue<string>() is not { } input)
                return Error(400, "missing_required_parameter", "model and input are required.");
            var format = body["text"]?["format"];
            if (format?["type"]?.GetValue<string>() != "json_schema" || format["schema"] is not JsonObject schema)
                return Error(400, "invalid_format", "This stand-in answers json_schema formats only.");
            JsonObject mail;
            try { mail = JsonNode.Parse(input) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { mail = new JsonObject { ["text"] = input }; }
            JsonNode answer;
            try { answer = Fill(schema, MailAnswer.For(mail)); }
            catch (KeyNotFoundException missing)
            {
                return Error(400, "invalid_json_schema", $"No value can be given for the string property '{missing.Message}'.");
            }
            var response = new JsonObject
            {
                ["id"] = "resp_" + Guid.NewGuid().ToString("N"),
                ["object"] = "response",
                ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["status"] = "completed",
                ["model"] = model,
                ["output"] = new JsonArray(new JsonObject
                {
                    ["type"] = "message",
                    ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
                    ["status"] = "completed",
                    ["role"] = "assistant",
                    ["content"] = new JsonArray(new JsonObject
                    {
                        ["type"] = "output_text",
                        ["text"] = answer.ToJsonString(),
                        ["annotations"] = new JsonArray()
                    })
                })
            };
            var json = response.ToJsonString();
            // Whitespace keeps the padded answer valid JSON while pushing it past the client's cap.
            if (oversize) json += new string(' ', 600 * 1024);
            return Results.Text(json, "application/json");
        });
    }

    /// <summary>
    /// An instance of the schema: objects with every property, strings from the answer; a string
    /// property the answer has no value for throws KeyNotFoundException with the property's name.
    /// </summary>
    private static JsonNode Fill(JsonNode schema, IReadOnlyDictionary<string, string> values, string name = "")
    {
        switch (schema["type"]?.GetValue<string>())
        {
            case "object":
                var result = new JsonObject();
                foreach (var (property, inner) in schema["properties"] as JsonObject ?? [])
                    result[property] = Fill(inner!, values, property);
                return result;
            case "array":
                return new JsonArray(Fill(schema["items"]!, values, name));
            case "integer" or "number":
                return JsonValue.Create(values.GetValueOrDefault(name, "").Length);
            case "boolean":
                return JsonValue.Create(values.ContainsKey(name));
            default:
                return JsonValue.Create(values.GetValueOrDefault(name) ?? throw new KeyNotFoundException(name))!;
        }
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { message, type = "invalid_request_error", code } }, statusCode: status);
}

/// <summary>
/// The computed answer to one mail request ({operation, subject, sender, text, instructions,
/// targetLanguage}), shared by the OpenAI and the maker's assist stand-ins.
/// </summary>
internal static class MailAnswer
{
    private static readonly Dictionary<string, string[]> StopWords = new()
    {
        ["English"] = ["the", "and", "is", "you", "for", "with", "please", "thank", "your", "we"],
        ["German"] = ["der", "die", "und", "ist", "sie", "mit", "bitte", "danke", "ihre", "wir", "nicht"],
        ["French"] = ["le", "la", "et", "est", "vous", "avec", "merci", "votre", "nous", "pour"],
        ["Spanish"] = ["el", "la", "y", "es", "usted", "con", "gracias", "por", "favor", "nosotros", "para"],
    };

    internal static Dictionary<string, string> For(JsonObject mail)
    {
        string Get(string name) => mail[name]?.GetValue<string>() ?? "";
        var text = Get("text");
        var language = Detect(text);
        var target = Get("targetLanguage") is { Length: > 0 } t ? t : "English";
        string result, notes;
        if (Get("operation") == "Translate")
        {
            result = string.Equals(language, target, StringComparison.OrdinalIgnoreCase)
                ? text
                : $"[{language} → {target}]\n{text}";
            notes = $"Translated {Words(text)} words from {language} to {target}.";
        }
        else
        {
            var name = Regex.Match(Get("sender"), @"^\s*""?([^""<@]+?)""?\s*<").Groups[1].Value;
            var first = Regex.Split(text.Trim(), @"(?<=[.!?])\s+").FirstOrDefault(s => s.Length > 0) ?? "";
            var reply = new StringBuilder($"Hello {(name.Length > 0 ? name : Get("sender"))},\n\n")
                .Append($"Thank you for your message about \"{Get("subject")}\". You wrote: \"{first}\"");
            if (Get("instructions") is { Length: > 0 } instructions) reply.Append("\n\n").Append(instructions.Trim());
            result = reply.ToString();
            notes = $"Reply drafted in {language}; check the facts before sending.";
        }
        return new Dictionary<string, string> { ["detectedLanguage"] = language, ["text"] = result, ["notes"] = notes };
    }

    internal static string Detect(string text)
    {
        var words = Regex.Matches(text.ToLowerInvariant(), @"\p{L}+").Select(m => m.Value).ToArray();
        var best = StopWords.MaxBy(pair => words.Count(pair.Value.Contains));
        return words.Count(best.Value.Contains) == 0 ? "English" : best.Key;
    }

    private static int Words(string text) => Regex.Matches(text, @"\S+").Count;
}
