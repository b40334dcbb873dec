// Stands in for the maker's sign-in service (IxberexAI accounts) at https://accounts.example/:
// plain OAuth 2.0 as SelveNex's MailOAuthTransport calls it. Authorization code with PKCE (S256)
// to a loopback redirect, with a sign-in or create-account page; password grant; refresh with a
// new refresh token each time (the old one stops working); profile; revocation (RFC 7009).
// Access tokens live 300 s. Accounts and grants are kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SelveNex.StandIns;

internal sealed class AccountsSignIn : IStandIn
{
    internal const string Host = "accounts.example";
    private const string ClientId = "selvenex-mail";
    private const int AccessLifetime = 300;
    private static readonly string[] Scopes =
        ["mail/archive.read", "mail/archive.keys", "mail/archive.ingest", "mail/rules.author", "mail/responders.generate"];
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Code> Codes = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Grant> Refresh = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Access> Bearers = new(StringComparer.Ordinal);

    private sealed record Account(string Subject, string Email, string Name, byte[] Salt, byte[] Hash);
    private sealed record Code(string Subject, string Scope, string Redirect, string Challenge, DateTimeOffset ExpiresAt);
    private sealed class Grant(string subject, string scope)
    {
        public string Subject { get; } = subject;
        public string Scope { get; } = scope;
        public bool Revoked { get; set; }
    }
    private sealed record Access(Grant Grant, DateTimeOffset ExpiresAt);

    public void Map(WebApplication app)
    {
        var site = app.MapGroup("").RequireHost(Host);
        site.MapGet("/", () => Results.Text("IxberexAI accounts (SelveNex stand-in)"));
        site.MapGet("/oauth/authorize", (HttpRequest request) =>
            Authorize(request.Query.ToDictionary(p => p.Key, p => p.Value.ToString()), null));
        site.MapPost("/oauth/authorize", async (HttpRequest request) =>
        {
            var form = (await request.ReadFormAsync()).ToDictionary(p => p.Key, p => p.Value.ToString());
            return Authorize(form, form);
        });
        site.MapPost("/oauth/token", async (HttpRequest request) =>
            Token((await request.ReadFormAsync()).ToDictionary(p => p.Key, p => p.Value.ToString())));
        site.MapGet("/oauth/userinfo", (HttpRequest request) =>
        {
            lock (Gate)
            {
                if (Find(request) is not { } access) return Results.Unauthorized();
                var account = Accounts.Values.First(a => a.Subject == access.Grant.Subject);
                return Results.Json(new Dictionary<string, string>
                    { ["sub"] = account.Subject, ["email"] = account.Email, ["name"] = account.Name });
            }
        });
        site.MapPost("/oauth/revoke", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != ClientId) return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            var token = form["token"].ToString();
            lock (Gate)
            {
                // Revoking either token of a grant ends the whole grant (RFC 7009 section 2.1).
                var grant = Refresh.GetValueOrDefault(token) ?? Bearers.GetValueOrDefault(token)?.Grant;
                if (grant is not null) grant.Revoked = true;
            }
            return Results.Ok();
        });
    }

    /// <summary>The subject of a live bearer token carrying the scope, or null.</summary>
    internal static string? Subject(HttpRequest request, string scope)
    {
        lock (Gate)
            return Find(request) is { } access && access.Grant.Scope.Split(' ').Contains(scope) ? access.Grant.Subject : null;
    }

    private static Access? Find(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return Bearers.GetValueOrDefault(header[7..]) is { } access && !access.Grant.Revoked &&
               access.ExpiresAt > DateTimeOffset.UtcNow ? access : null;
    }

    /// <summary>
    /// GET shows the sign-in (or, with prompt=create, the create-account) page; POST checks it and
    /// sends the browser back to the loopback redirect with a code and the state.
    /// </summary>
    private static IResult Authorize(Dictionary<string, string> query, Dictionary<string, string>? form)
    {
        string Get(string name) => query.GetValueOrDefault(name) ?? "";
        var redirect = Get("redirect_uri");
        if (Get("client_id") != ClientId || !Uri.TryCreate(redirect, UriKind.Absolute, out var target) ||
            target.Scheme != "http" || target.Host != "127.0.0.1" || target.Query.Length > 0)
            return Results.BadRequest("Unknown client or redirect.");
        if (Get("response_type") != "code" || Get("code_challenge_method") != "S256" ||
            Get("code_challenge").Length != 43 || !KnownScope(Get("scope")))
            return Back(redirect, Get("state"), "error=invalid_request");
        var create = Get("prompt") == "create";
        if (form is null) return Page(query, create, null);
        string subject;
        lock (Gate)
        {
            var email = Get("email").Trim();
            if (create)
            {
                if (email.Length is 0 or > 254 || !email.Contains('@') || Get("password").Length < 8)
                    return Page(query, create, "Enter an email address and a password of at least 8 characters.");
                if (Accounts.ContainsKey(email)) return Page(query, create, "That account already exists. Sign in instead.");
                var salt = RandomNumberGenerator.GetBytes(16);
                var name = Get("name").Trim();
                Accounts[email] = new Account("ixb-" + Guid.NewGuid().ToString("N"), email,
                    name.Length > 0 ? name : email, salt, Hash(Get("password"), salt));
            }
            if (Check(email, Get("password")) is not { } account)
                return Page(query, create, "The email address or password is not correct.");
            subject = account.Subject;
            var code = Secret();
            Codes[code] = new Code(subject, Get("scope"), redirect, Get("code_challenge"), DateTimeOffset.UtcNow.AddMinutes(1));
            return Back(redirect, Get("state"), "code=" + code);
        }
    }

    private static IResult Back(string redirect, string state, string result) =>
        Results.Redirect(redirect + "?" + result + "&state=" + Uri.EscapeDataString(state));

    private static IResult Page(Dictionary<string, string> query, bool create, string? error)
    {
        var html = new StringBuilder("<!doctype html><title>IxberexAI</title><h1>")
            .Append(create ? "Create your IxberexAI account" : "Sign in to IxberexAI").Append("</h1>");
        if (error is not null) html.Append("<p role=alert>").Append(WebUtility.HtmlEncode(error)).Append("</p>");
        html.Append("<form method=post action=\"/oauth/authorize\">");
        foreach (var name in new[] { "response_type", "client_id", "redirect_uri", "scope", "state", "code_challenge", "code_challenge_method", "prompt" })
            if (query.TryGetValue(name, out var value))
                html.Append("<input type=hidden name=\"").Append(name).Append("\" value=\"").Append(WebUtility.HtmlEncode(value)).Append("\">");
        html.Append("<label>Email <input name=\"email\" type=email></label>");
        if (create) html.Append("<label>Name <input name=\"name\"></label>");
        html.Append("<label>Password <input name=\"password\" type=password></label><button>Continue</button></form>");
        return Results.Content(html.ToString(), "text/html; charset=utf-8");
    }

    private static IResult Token(Dictionary<string, string> form)
    {
        string Get(string name) => form.GetValueOrDefault(name) ?? "";
        if (Get("client_id") != ClientId) return Results.Json(new { error = "invalid_client" }, statusCode: 401);
        lock (Gate)
        {
            Grant grant;
            switch (Get("grant_type"))
            {
                case "password":
                    if (!KnownScope(Get("scope"))) return Error("invalid_scope");
                    if (Check(Get("username").Trim(), Get("password")) is not { } account) return Error("invalid_grant");
                    grant = new Grant(account.Subject, Get("scope"));
                    break;
                case "authorization_code":
                    // A code is used once, before its minute is up, by the redirect and verifier it was made for.
                    if (!Codes.Remove(Get("code"), out var code) || code.ExpiresAt < DateTimeOffset.UtcNow ||
                        code.Redirect != Get("redirect_uri") ||
                        Challenge(Get("code_verifier")) != code.Challenge) return Error("invalid_grant");
                    grant = new Grant(code.Subject, code.Scope);
                    break;
                case "refresh_token":
                    // Rotation: the presented refresh token stops working whatever happens next.
                    if (!Refresh.Remove(Get("refresh_token"), out var previous) || previous.Revoked) return Error("invalid_grant");
                    grant = previous;
                    break;
                default:
                    return Error("unsupported_grant_type");
            }
            var refresh = Secret();
            var access = Secret();
            Refresh[refresh] = grant;
            Bearers[access] = new Access(grant, DateTimeOffset.UtcNow.AddSeconds(AccessLifetime));
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = AccessLifetime,
                ["refresh_token"] = refresh, ["scope"] = grant.Scope,
            });
        }
    }

    private static IResult Error(string code) => Results.Json(new { error = code }, statusCode: 400);

    private static bool KnownScope(string scope) =>
        scope.Length > 0 && scope.Split(' ').All(s => Scopes.Contains(s));

    private static Account? Check(string email, string password) =>
        Accounts.GetValueOrDefault(email) is { } account &&
        CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.Hash) ? account : null;

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    private static string Challenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string Secret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
