// Stands in for the maker's AI rule authoring at https://mail-api.example/v1/rules/ (SelveNex's
// HttpRuleAuthoringService): GET capability and POST draft, with a bearer token from the sign-in
// stand-in carrying mail/rules.author (401 otherwise). AI rules are a paid feature on the service's
// side: every account is unpaid (capability reason subscription_required, draft 403) until a test's
// own call, POST /_test/rules/subscription with that account's token, turns it on for that account.
// The draft is computed from the prompt: a quoted text is the subject, an address (or the word
// after "from") the sender, a named folder of the request the folder, "unread" the action and
// "keep ... read" the trigger; a prompt with neither sender nor subject gets a clarification.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelveNex.StandIns;

internal sealed class RuleAuthoring : IStandIn
{
    private const string Host = "mail-api.example";
    private static readonly object Gate = new();
    private static readonly HashSet<string> Paid = new(StringComparer.Ordinal);

    public void Map(WebApplication app)
    {
        var site = app.MapGroup("").RequireHost(Host);
        site.MapPost("/_test/rules/subscription", (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/rules.author") is not { } subject) return Results.Unauthorized();
            lock (Gate) Paid.Add(subject);
            return Results.NoContent();
        });
        site.MapGet("/v1/rules/capability", (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/rules.author") is not { } subject) return Results.Unauthorized();
            var paid = IsPaid(subject);
            return Results.Json(new { feature = "mail.ai_rules", available = paid, reason = paid ? "available" : "subscription_required" });
        });
        site.MapPost("/v1/rules/draft", async (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/rules.author") is not { } subject) return Results.Unauthorized();
            if (!IsPaid(subject)) return Results.Json(new { error = new { code = "subscription_required" } }, statusCode: 403);
            JsonObject? body;
            try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { return Results.BadRequest(); }
            if (body?["prompt"]?.GetValue<string>() is not { } prompt || body["draft"] is not JsonObject draft) return Results.BadRequest();
            var folders = (body["folders"] as JsonArray ?? []).Select(f => f!.GetValue<string>()).ToArray();
            var subjectText = Regex.Match(prompt, "[\"“]([^\"”]+)[\"”]").Groups[1].Value;
            var sender = Regex.Match(prompt, @"[\w.+-]+@[\w-]+(\.[\w-]+)+").Value;
            if (sender.Length == 0) sender = Regex.Match(prompt, @"\bfrom\s+([\w.@-]+)", RegexOptions.IgnoreCase).Groups[1].Value;
            var lower = prompt.ToLowerInvariant();
            JsonObject? proposal = null;
            string status, message;
            if (sender.Length == 0 && subjectText.Length == 0)
            {
                status = "clarification";
                message = "Which sender or subject should this rule match?";
            }
            else
            {
                var folder = folders.Where(f => lower.Contains(f.ToLowerInvariant())).MaxBy(f => f.Length)
                    ?? draft["folder"]!.GetValue<string>();
                var keep = Regex.IsMatch(lower, @"\bkeep\b.*\bread\b");
                var unread = !keep && lower.Contains("unread");
                var name = (sender.Length > 0 ? "From " + sender : "Subject " + subjectText);
                proposal = new JsonObject
                {
                    ["name"] = name.Length > 120 ? name[..120] : name,
                    ["folder"] = folder,
                    ["trigger"] = keep ? "KeepMatchingRead" : "AfterVisitAndLeave",
                    ["action"] = unread ? "MarkUnread" : "MarkRead",
                    ["enabled"] = draft["enabled"]?.GetValue<bool>() ?? false,
                    ["delayMinutes"] = Regex.Match(lower, @"(\d+)\s*min") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0,
                    ["fromContains"] = sender.Length > 0 ? sender : null,
                    ["subjectContains"] = subjectText.Length > 0 ? subjectText : null,
                };
                status = "proposal";
                message = $"Mark messages {(sender.Length > 0 ? "from " + sender : "")}{(sender.Length > 0 && subjectText.Length > 0 ? " with " : "")}{(subjectText.Length > 0 ? "subject \"" + subjectText + "\"" : "")} in {folder} as {(unread ? "unread" : "read")}.";
            }
            return Results.Json(new JsonObject
            {
                ["sessionId"] = body["sessionId"]?.DeepClone(),
                ["draftId"] = body["draftId"]?.DeepClone(),
                ["editRevision"] = body["editRevision"]?.DeepClone(),
                ["status"] = status,
                ["proposal"] = proposal,
                ["message"] = message,
            });
        });
    }

    private static bool IsPaid(string subject)
    {
        lock (Gate) return Paid.Contains(subject);
    }
}
