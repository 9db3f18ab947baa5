// Stand-in for the vendor's web API and for the public-IP echo service (api.ipify.org), so the
// client can sign in, read its account, fetch its VPN settings and check for updates on a machine
// that reaches neither. Users, accounts and the offered version come from stub-data.json (or the
// file named by LORVOVEX_STUB_DATA), read again on every request so an edited file is served at
// once. Tokens are random and live in memory. It serves HTTPS on 127.0.0.1:443 with the PEM
// certificate and key named by LORVOVEX_STUB_CERT and LORVOVEX_STUB_KEY, and signs the installer
// with the RSA key named by LORVOVEX_STUB_SIGNING_KEY.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;
string dataPath = Setting("LORVOVEX_STUB_DATA", Path.Combine(AppContext.BaseDirectory, "stub-data.json"));
string downloadsPath = Path.Combine(AppContext.BaseDirectory, "downloads");
var certificate = X509Certificate2.CreateFromPemFile(Setting("LORVOVEX_STUB_CERT", "cert.pem"), Setting("LORVOVEX_STUB_KEY", "key.pem"));
string signingKeyPem = File.ReadAllText(Setting("LORVOVEX_STUB_SIGNING_KEY", "update-signing.pem"));

var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

// access token -> user, refresh token -> (user, access token it was issued with); each with the
// moment it expires, after which it is no longer known.
var accessTokens = new ConcurrentDictionary<string, (string User, DateTimeOffset Expires)>();
var refreshTokens = new ConcurrentDictionary<string, (string User, string Access, DateTimeOffset Expires)>();

JsonObject Data() => JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
JsonObject? FindUser(string? id) => Data()["users"]!.AsArray().Select(user => user!.AsObject())
    .FirstOrDefault(user => string.Equals((string?)user["vpn_id"], id, StringComparison.Ordinal));
IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
DateTimeOffset ExpiresAfter(string kind) =>
    DateTimeOffset.UtcNow.AddSeconds((double?)Data()["token_lifetime_seconds"]?[kind] ?? 3600);

// The account as the API answers it: the user's account fields and the ID, without the password.
JsonObject AccountOf(JsonObject user)
{
    var account = user["account"]!.DeepClone().AsObject();
    account["vpn_id"] = (string?)user["vpn_id"];
    return account;
}

JsonObject? Authorized(HttpContext context)
{
    string header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && accessTokens.TryGetValue(header[7..], out var token) &&
        token.Expires > DateTimeOffset.UtcNow
        ? FindUser(token.User)
        : null;
}

IResult IssueTokens(string id, JsonObject? account)
{
    string access = NewToken();
    string refresh = NewToken();
    accessTokens[access] = (id, ExpiresAfter("access"));
    refreshTokens[refresh] = (id, access, ExpiresAfter("refresh"));
    return account is null
        ? Results.Json(new { access_token = access, refresh_token = refresh })
        : Results.Json(new { access_token = access, refresh_token = refresh, account });
}

var api = app.MapGroup("/api/v1").RequireHost("vpn-portal.example");

api.MapPost("/auth/login", (JsonObject body) =>
{
    JsonObject? user = FindUser((string?)body["vpn_id"]);
    if (user is null)
        return Error(404, "USER_NOT_FOUND", "Unknown VPN ID.");
    if (string.IsNullOrEmpty((string?)user["password"]))
        return Error(403, "PASSWORD_SETUP_REQUIRED", "The VPN password has not been set.");
    if (!string.Equals((string?)user["password"], (string?)body["password"], StringComparison.Ordinal))
        return Error(401, "PASSWORD_MISMATCH", "Wrong password.");
    if ((string?)user["account"]?["account_status"] == "suspended")
        return Error(403, "ACCOUNT_SUSPENDED", "The account is suspended.");
    return IssueTokens((string)user["vpn_id"]!, AccountOf(user));
});

api.MapPost("/auth/refresh", (JsonObject body) =>
{
    // Refresh tokens are single use: the old pair is revoked when the new one is issued.
    if (!refreshTokens.TryRemove((string?)body["refresh_token"] ?? string.Empty, out var session) ||
        session.Expires <= DateTimeOffset.UtcNow)
        return Error(401, "INVALID_TOKEN", "Unknown refresh token.");
    accessTokens.TryRemove(session.Access, out _);
    return IssueTokens(session.User, null);
});

api.MapPost("/auth/logout", (HttpContext context) =>
{
    if (Authorized(context) is null)
        return Error(401, "INVALID_TOKEN", "Unknown access token.");
    string access = context.Request.Headers.Authorization.ToString()[7..];
    accessTokens.TryRemove(access, out _);
    foreach (var pair in refreshTokens.Where(pair => pair.Value.Access == access))
        refreshTokens.TryRemove(pair.Key, out _);
    return Results.Json(new { });
});

api.MapGet("/account", (HttpContext context) =>
    Authorized(context) is { } user ? Results.Json(AccountOf(user)) : Error(401, "INVALID_TOKEN", "Unknown access token."));

api.MapGet("/vpn/config", (HttpContext context) =>
{
    if (Authorized(context) is not { } user)
        return Error(401, "INVALID_TOKEN", "Unknown access token.");
    JsonObject account = AccountOf(user);
    if (account["has_active_product"]?.GetValue<bool>() == false)
        return Error(403, "NO_ACTIVE_PRODUCT", "No active product.");
    var vpn = new JsonObject
    {
        ["auth_method"] = "username_password",
        ["username"] = (string?)user["vpn_id"],
        ["password_returned"] = false,
        ["server"] = account["server_host"]?.DeepClone(),
        ["port"] = account["server_port"]?.DeepClone(),
        ["proto"] = account["proto"]?.DeepClone(),
        ["cipher"] = account["cipher"]?.DeepClone(),
        ["auth"] = account["auth"]?.DeepClone(),
        ["remote_cert_tls"] = account["remote_cert_tls"]?.DeepClone(),
    };
    return Results.Json(new JsonObject { ["vpn"] = vpn, ["account"] = account });
});

api.MapGet("/client/version", (HttpContext context) =>
{
    JsonObject version = Data()["client_version"]!.AsObject();
    string installer = (string)version["installer"]!;
    byte[] content = File.ReadAllBytes(Path.Combine(downloadsPath, installer));
    using RSA key = RSA.Create();
    key.ImportFromPem(signingKeyPem);
    return Results.Json(new
    {
        current_version = (string?)version["current_version"],
        minimum_version = (string?)version["minimum_version"],
        force_update = false,
        download_url = $"https://{context.Request.Host}/download/{installer}",
        download_size = content.LongLength,
        download_sha256 = Convert.ToHexString(SHA256.HashData(content)),
        download_signature = Convert.ToBase64String(key.SignData(content, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        notice = (string?)version["notice"] ?? string.Empty,
        maintenance = (bool?)version["maintenance"] ?? false,
    });
});

app.MapGet("/download/{name}", (string name) =>
{
    string path = Path.Combine(downloadsPath, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
}).RequireHost("vpn-portal.example");

app.MapGet("/", (HttpContext context) => Results.Text(context.Connection.RemoteIpAddress?.ToString() ?? string.Empty))
    .RequireHost("api.ipify.org");

app.Run();
