// Stands in for a task-status service that a user links to a responder conversation (SelveNex's
// StatusEndpointReader), served at the user-entered origin https://localhost/ (the certificate
// covers localhost): GET api/task-status/v1/tasks/{id}/snapshot and .../events?after=&limit= with a
// bearer nts1_ token, snake_case JSON with evidence_only true. It keeps tasks and their events in
// memory. The producer side: POST api/task-status/v1/tasks makes a task and its read token
// ({task_id, token}); POST .../tasks/{id}/events with that token adds an event {kind, status,
// customer_summary, producer_id, work_item_id?}: work_item.status, task.result (a new result
// revision) or task.reopened (a new generation, status investigating).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelveNex.StandIns;

internal sealed class TaskStatus : IStandIn
{
    private const string Root = "/api/task-status/v1/tasks";
    private static readonly object Gate = new();
    private static readonly Dictionary<Guid, TaskState> Tasks = new();

    private sealed class TaskState(string token)
    {
        public string Token { get; } = token;
        public List<JsonObject> Events { get; } = [];
        public int Generation { get; set; } = 1;
        public int ResultRevision { get; set; }
        public JsonObject? Result { get; set; }
    }

    public void Map(WebApplication app)
    {
        var site = app.MapGroup(Root).RequireHost("localhost");
        site.MapPost("", () =>
        {
            var id = Guid.NewGuid();
            var token = "nts1_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            lock (Gate) Tasks[id] = new TaskState(token);
            return Results.Json(new { task_id = id, token });
        });
        site.MapPost("/{id:guid}/events", async (HttpRequest request, Guid id) =>
        {
            JsonObject? body;
            try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { return Results.BadRequest(); }
            string Get(string name) => body?[name]?.GetValue<string>() ?? "";
            lock (Gate)
            {
                if (Find(request, id) is not { } task) return Results.Unauthorized();
                var kind = Get("kind");
                var status = kind == "task.reopened" ? "investigating" : Get("status");
                if (kind is not ("work_item.status" or "task.result" or "task.reopened") || Get("customer_summary").Length == 0
                    || status is not ("investigating" or "implemented" or "deployed" or "verified" or "blocked")
                    || (kind == "work_item.status") != (Get("work_item_id").Length > 0))
                    return Results.BadRequest();
                int revision;
                if (kind == "task.reopened") { task.Generation++; task.ResultRevision = revision = 1; }
                else if (kind == "task.result") revision = ++task.ResultRevision;
                else revision = task.Events.Count(e => e["work_item_id"]?.GetValue<string>() == Get("work_item_id")
                    && e["generation"]!.GetValue<int>() == task.Generation) + 1;
                var now = DateTimeOffset.UtcNow.ToString("o");
                var entry = new JsonObject
                {
                    ["event_id"] = Guid.NewGuid(),
                    ["kind"] = kind,
                    ["generation"] = task.Generation,
                    ["revision"] = revision,
                    ["status"] = status,
                    ["occurred_at"] = now,
                    ["customer_summary"] = Get("customer_summary"),
                    ["producer_id"] = Get("producer_id") is { Length: > 0 } producer ? producer : "producer",
                    ["source"] = "task-status",
                    ["sequence"] = task.Events.Count + 1,
                    ["received_at"] = now,
                };
                if (kind == "work_item.status") entry["work_item_id"] = Get("work_item_id");
                task.Events.Add(entry);
                if (kind != "work_item.status") task.Result = entry;
                return Results.Json(entry);
            }
        });
        site.MapGet("/{id:guid}/snapshot", (HttpRequest request, Guid id) =>
        {
            lock (Gate)
            {
                if (Find(request, id) is not { } task) return Results.Unauthorized();
                var counts = new JsonObject();
                foreach (var item in task.Events.Where(e => e["work_item_id"] is not null && e["generation"]!.GetValue<int>() == task.Generation)
                             .GroupBy(e => e["work_item_id"]!.GetValue<string>()).Select(g => g.Last()["status"]!.GetValue<string>()).GroupBy(s => s))
                    counts[item.Key] = item.Count();
                return Results.Json(new JsonObject
                {
                    ["task_id"] = id,
                    ["generation"] = task.Generation,
                    ["status"] = task.Result?["status"]?.GetValue<string>() ?? "investigating",
                    ["result_revision"] = task.Result is null ? 0 : task.ResultRevision,
                    ["authority_producer_id"] = task.Result?["producer_id"]?.GetValue<string>() ?? "producer",
                    ["result"] = task.Result?.DeepClone(),
                    ["work_item_counts"] = counts,
                    ["head_cursor"] = Cursor(task.Events.Count),
                    ["evidence_only"] = true,
                });
            }
        });
        site.MapGet("/{id:guid}/events", (HttpRequest request, Guid id, string after, int? limit) =>
        {
            lock (Gate)
            {
                if (Find(request, id) is not { } task) return Results.Unauthorized();
                if (!after.StartsWith("seq-", StringComparison.Ordinal) || !int.TryParse(after[4..], out var from) || from < 0 || from > task.Events.Count)
                    return Results.StatusCode(410);
                var page = task.Events.Skip(from).Take(Math.Clamp(limit ?? 50, 1, 100)).Select(e => e.DeepClone()).ToArray();
                return Results.Json(new JsonObject
                {
                    ["events"] = new JsonArray(page),
                    ["next_cursor"] = Cursor(from + page.Length),
                    ["head_cursor"] = Cursor(task.Events.Count),
                    ["has_more"] = from + page.Length < task.Events.Count,
                    ["evidence_only"] = true,
                });
            }
        });
    }

    private static string Cursor(int sequence) => "seq-" + sequence;

    /// <summary>The task the bearer token reads, or null.</summary>
    private static TaskState? Find(HttpRequest request, Guid id) =>
        Tasks.GetValueOrDefault(id) is { } task && request.Headers.Authorization.ToString() == "Bearer " + task.Token ? task : null;
}
