// Stand-in for the service DrasaVex talks to (REST API of the account, network and SSO calls, plus a
// tunnel node). Accounts, tokens and devices live in memory; nodes, peers, notices, nav links and the
// network layout come from data.json beside the program. Addresses and ports come from appsettings.json
// (127.0.0.1) or the command line (--urls, --TunnelNode:Port=N).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrasaVex.Backend;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 1024 * 1024);

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
var store = new Store(data);
var node = new TunnelNode(store, IPAddress.Parse(builder.Configuration["TunnelNode:Address"]!),
    builder.Configuration.GetValue<int>("TunnelNode:Port"));
await node.StartAsync();

var app = builder.Build();

app.MapPost("/api/v1/user/signup", (JsonObject body) =>
{
    var userName = (string?)body["username"];
    var email = (string?)body["email"];
    var password = (string?)body["password"];
    if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
    {
        return Fail(20000, "用户名、邮箱和密码都不能为空");
    }

    return store.TryRegister(userName.Trim(), email.Trim(), password) is { } error
        ? Fail(20001, error)
        : Ok(new JsonObject { ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
});

app.MapPost("/api/v1/tunnel/smartwan/user/login", (JsonObject body) =>
{
    var account = store.FindAccount((string?)body["email"] ?? string.Empty);
    var password = (string?)body["password"];
    // An empty password is refused as at sign-up, so an account made by team SSO (it has none)
    // cannot be logged into by password.
    if (account is null || string.IsNullOrWhiteSpace(password) || !CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(account.PasswordHash),
            System.Text.Encoding.UTF8.GetBytes(password.ToLowerInvariant())))
    {
        return Fail(20002, "账号或密码错误");
    }

    return Ok(store.LoginResult(account));
});

app.MapPost("/api/v1/tunnel/smartwan/user/refresh_token", (HttpRequest request) =>
    store.Authenticate(request) is { } account ? Ok(store.IssueToken(account)) : Results.Unauthorized());

app.MapGet("/api/v2/tunnel/smartwan/network/", (HttpRequest request) =>
    store.Authenticate(request) is null ? Results.Unauthorized() : Ok(new JsonObject { ["nodes"] = store.Nodes(node.Port) }));

app.MapGet("/api/v1/tunnel/smartwan/network/acquire", (HttpRequest request) =>
    store.Authenticate(request) is { } account ? Ok(store.Acquire(account, request)) : Results.Unauthorized());

app.MapGet("/api/v1/tunnel/smartwan/user/devices", (HttpRequest request) =>
    store.Authenticate(request) is { } account ? Ok(store.Devices(account)) : Results.Unauthorized());

app.MapDelete("/api/v1/tunnel/smartwan/user/devices", (HttpRequest request, string did) =>
    store.Authenticate(request) is { } account ? Ok(store.Unbind(account, did)) : Results.Unauthorized());

app.MapGet("/api/v1/tunnel/smartwan/user/peers", (HttpRequest request) =>
    store.Authenticate(request) is null ? Results.Unauthorized() : Ok(store.Peers()));

app.MapGet("/api/v1/user/client/notes", (HttpRequest request) =>
    store.Authenticate(request) is null ? Results.Unauthorized() : Ok(data["notes"]!.DeepClone()));

app.MapGet("/api/v1/tunnel/team/nav-links", (HttpRequest request) =>
    store.Authenticate(request) is { } account ? Ok(store.NavLinks(account)) : Results.Unauthorized());

app.MapPost("/api/v1/tunnel/smartwan/network/renew", (HttpRequest request, string ip, string uniq_id) =>
    store.Authenticate(request) is null ? Results.Unauthorized() : Ok(store.Renew(ip, uniq_id)));

app.MapPost("/api/v1/sso/authorize", (HttpRequest request, JsonObject body) =>
{
    var org = store.FindOrg((string?)body["description"] ?? string.Empty);
    if (org is null)
    {
        return Fail(20004, "企业标识不存在，请向管理员确认");
    }

    var page = $"{request.Scheme}://{request.Host}/sso/consent?org={Uri.EscapeDataString((string)org["key"]!)}" +
               $"&redirect_uri={Uri.EscapeDataString((string?)body["redirect_uri"] ?? string.Empty)}" +
               $"&state={Uri.EscapeDataString((string?)body["state"] ?? string.Empty)}";
    return Ok(new JsonObject
    {
        ["id"] = Guid.NewGuid().ToString("N"),
        ["secret"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
        ["createTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["redirectUri"] = page,
        ["status"] = 1
    });
});

// The stand-in's authorize page: consent is given at once and the browser is sent back to the app's
// protocol link with a one-time code.
app.MapGet("/sso/consent", (string org, string redirect_uri, string? state) =>
{
    var code = store.IssueSsoCode(org);
    if (code is null || !redirect_uri.StartsWith("drasavex://", StringComparison.OrdinalIgnoreCase))
    {
        return Results.BadRequest("unknown organisation or redirect address");
    }

    return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state ?? string.Empty)}");
});

app.MapPost("/api/v1/sso/token", (JsonObject body) =>
    store.RedeemSsoCode((string?)body["code"] ?? string.Empty) is { } account
        ? Ok(store.LoginResult(account))
        : Fail(20005, "授权码无效或已使用，请重新登录"));

// Control of the stand-in's tunnel node, for tests and tries.
app.MapGet("/_stub/node", () => Results.Json(new { sessions = node.SessionCount, clients = node.ClientAddresses }));
app.MapPost("/_stub/node/kick", async () =>
{
    await node.KickAllAsync();
    return Results.Ok();
});

// A section of data.json can be read and replaced while the stand-in runs, so a try can show other peers or nodes.
app.MapGet("/_stub/data/{section}", (string section) => Results.Json(data[section]));
app.MapPut("/_stub/data/{section}", (string section, JsonNode value) =>
{
    data[section] = value;
    return Results.Ok();
});

app.Lifetime.ApplicationStopping.Register(() => node.DisposeAsync().GetAwaiter().GetResult());
app.Run();

static IResult Ok(JsonNode? payload) => Results.Json(new JsonObject { ["code"] = 10000, ["message"] = "ok", ["data"] = payload });

static IResult Fail(int code, string message) => Results.Json(new JsonObject { ["code"] = code, ["message"] = message, ["data"] = null });
