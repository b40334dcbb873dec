// Stands in for the maker's responder reply generation, https://mail-api.responders.example/v1/responders/generate,
// as SelveNex's HttpResponderAiService calls it: a bearer token from the sign-in stand-in with the
// mail/responders.generate scope (403 when the request names another owner), the body is the
// ResponderGenerationRequest (camelCase, enums by name). The answer {jobId, outcome, draft,
// explanation, sources} is computed from it: the sentences of the business facts and documents that
// share words with the latest incoming message (or the test question), plus the linked work status,
// each cited as a source; with nothing relevant the outcome is NeedsReview. The draft greets the
// display name of the latest message's sender, and has no greeting when the sender has none.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelveNex.StandIns;

internal sealed class ResponderGenerate : IStandIn
{
    public void Map(WebApplication app)
    {
        app.MapPost("/v1/responders/generate", async (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/responders.generate") is not { } subject) return Results.Unauthorized();
            JsonObject? body;
            try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { return Results.BadRequest(); }
            if (body?["jobId"]?.GetValue<string>() is not { } jobId) return Results.BadRequest();
            if (body["expectedOwnerSubject"]?.GetValue<string>() is { } owner && owner != subject) return Results.StatusCode(403);
            var messages = body["messages"] as JsonArray ?? [];
            var latest = messages.LastOrDefault(m => m?["isOutgoing"]?.GetValue<bool>() != true);
            var asked = body["question"]?.GetValue<string>() ?? latest?["body"]?.GetValue<string>() ?? "";
            var wanted = Words(asked);
            var sources = new List<string>();
            var answer = new StringBuilder();
            void Use(string text, string source)
            {
                var hits = Regex.Split(text, @"(?<=[.!?])\s+|\n+").Where(s => Words(s).Overlaps(wanted)).ToArray();
                if (hits.Length == 0) return;
                answer.Append(string.Join(" ", hits.Select(s => s.Trim()))).Append(' ');
                sources.Add(source);
            }
            Use(body["businessFacts"]?.GetValue<string>() ?? "", "business-facts");
            foreach (var document in body["documents"] as JsonArray ?? [])
                Use(document!["text"]!.GetValue<string>(), "document:" + document["sha256"]!.GetValue<string>().ToLowerInvariant());
            foreach (var fact in body["workStatus"] as JsonArray ?? [])
            {
                answer.Append($"The linked work is {fact!["status"]}: {fact["summary"]} ");
                sources.Add("status:" + fact["taskId"]!.GetValue<string>());
            }
            if (latest?["id"]?.GetValue<string>() is { } messageId && sources.Count > 0) sources.Add("message:" + messageId);
            var name = Regex.Match(latest?["sender"]?.GetValue<string>() ?? "", @"^\s*""?([^""<]*?)""?\s*<").Groups[1].Value;
            return Results.Json(new
            {
                jobId,
                outcome = sources.Count > 0 ? "Draft" : "NeedsReview",
                draft = sources.Count > 0
                    ? $"{(name.Length > 0 ? $"Hello {name},\n\n" : "")}{answer.ToString().Trim()}\n\n{body["instructions"]?.GetValue<string>()}".Trim()
                    : "",
                explanation = sources.Count > 0
                    ? $"Answered from {sources.Count} source(s) that match the request."
                    : "The supplied facts do not answer this request.",
                sources
            });
        }).RequireHost(ResponderAssist.Host);
    }

    private static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"\p{L}{4,}|\d+").Select(m => m.Value).ToHashSet();
}
