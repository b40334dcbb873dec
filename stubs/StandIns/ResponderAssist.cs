// Stands in for the maker's AI assist endpoint, https://mail-api.responders.example/v1/responders/assist,
// as SelveNex's MailAiService calls it in IxberexAI mode: a bearer token from the sign-in stand-in
// with the mail/responders.generate scope, the body {requestId, operation, subject, sender, text,
// instructions, targetLanguage}, the answer {requestId, detectedLanguage, text, notes} computed from
// that body (the same computation as the OpenAI stand-in, MailAnswer).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelveNex.StandIns;

internal sealed class ResponderAssist : IStandIn
{
    internal const string Host = "mail-api.responders.example";

    public void Map(WebApplication app)
    {
        app.MapPost("/v1/responders/assist", async (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/responders.generate") is null) return Results.Unauthorized();
            JsonObject? body;
            try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { return Results.BadRequest(); }
            if (body?["requestId"]?.GetValue<string>() is not { } id || !Guid.TryParse(id, out var requestId)
                || body["text"]?.GetValue<string>() is not { Length: > 0 })
                return Results.BadRequest();
            var answer = MailAnswer.For(body);
            return Results.Json(new
            {
                requestId,
                detectedLanguage = answer["detectedLanguage"],
                text = answer["text"],
                notes = answer["notes"]
            });
        }).RequireHost(Host);
    }
}
