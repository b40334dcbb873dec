// Stands in for the maker's archive key recovery at https://accounts.example/api/account/mail-archives/v1/keys
// (called by SelveNex's ArchiveKeyRecoveryTransport): POST {"request_id"} creates a 256-bit key for a
// new archive of the signed-in owner (the same request id gives the same archive back); GET .../{id}
// gives it back, to its owner only. Needs a bearer token from the sign-in stand-in with the
// mail/archive.keys scope. Keys are kept in memory.
using System.Security.Cryptography;
using System.Text.Json;

namespace SelveNex.StandIns;

internal sealed class ArchiveKeyRecovery : IStandIn
{
    private const string Path = "/api/account/mail-archives/v1/keys";
    private static readonly object Gate = new();
    private static readonly Dictionary<Guid, Archive> Archives = new();
    private static readonly Dictionary<(string Owner, Guid Request), Guid> Requests = new();

    private sealed record Archive(Guid Id, string Owner, byte[] Key);

    public void Map(WebApplication app)
    {
        var site = app.MapGroup(Path).RequireHost(AccountsSignIn.Host);
        site.MapPost("", async (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/archive.keys") is not { } owner) return Results.Unauthorized();
            Guid requestId;
            try
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                requestId = body.RootElement.GetProperty("request_id").GetGuid();
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
            {
                return Results.BadRequest();
            }
            if (requestId == Guid.Empty) return Results.BadRequest();
            lock (Gate)
            {
                if (!Requests.TryGetValue((owner, requestId), out var id))
                {
                    id = Guid.NewGuid();
                    Archives[id] = new Archive(id, owner, RandomNumberGenerator.GetBytes(32));
                    Requests[(owner, requestId)] = id;
                }
                return Reply(Archives[id]);
            }
        });
        site.MapGet("/{archiveId:guid}", (HttpRequest request, Guid archiveId) =>
        {
            if (AccountsSignIn.Subject(request, "mail/archive.keys") is not { } owner) return Results.Unauthorized();
            lock (Gate)
                return Archives.TryGetValue(archiveId, out var archive) && archive.Owner == owner
                    ? Reply(archive) : Results.NotFound();
        });
    }

    private static IResult Reply(Archive archive) => Results.Json(new Dictionary<string, object>
    {
        ["archive_id"] = archive.Id.ToString("D"),
        ["data_key"] = Convert.ToHexStringLower(archive.Key),
        ["key_version"] = 1,
        ["owner_subject"] = archive.Owner,
    });
}
