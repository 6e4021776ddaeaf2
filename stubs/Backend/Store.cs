// Stand-in for the service DrasaVex talks to: the in-memory accounts, tokens, devices and SSO codes
// behind the REST endpoints.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DrasaVex.Backend;

public sealed record Account(long Id, string UserName, string Email, string PasswordHash, JsonObject? Org, string OverlayIp);

public sealed class Store(JsonObject data)
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(7);

    private readonly object _sync = new();
    private readonly List<Account> _accounts = [];
    private readonly ConcurrentDictionary<string, (Account Account, long ExpiresAt)> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _ssoCodes = new();
    private readonly ConcurrentDictionary<string, JsonObject> _devices = new();

    /// <returns>An error message, or null when the account was stored.</returns>
    public string? TryRegister(string userName, string email, string passwordHash)
    {
        lock (_sync)
        {
            if (_accounts.Any(a => a.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase) ||
                                   a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            {
                return "用户名或邮箱已被注册";
            }

            AddAccount(userName, email, passwordHash.ToLowerInvariant(), null);
            return null;
        }
    }

    /// <summary>
    /// The login field carries the user name or the email.
    /// </summary>
    public Account? FindAccount(string identity)
    {
        lock (_sync)
        {
            return _accounts.FirstOrDefault(a => a.UserName.Equals(identity, StringComparison.OrdinalIgnoreCase) ||
                                                 a.Email.Equals(identity, StringComparison.OrdinalIgnoreCase));
        }
    }

    public JsonObject IssueToken(Account account)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        var expiresAt = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds();
        _tokens[token] = (account, expiresAt);
        return new JsonObject { ["token"] = token, ["expired_in"] = expiresAt, ["user_id"] = account.Id, ["app_id"] = 1 };
    }

    public JsonObject LoginResult(Account account) => new()
    {
        ["user"] = new JsonObject
        {
            ["id"] = account.Id,
            ["user_id"] = account.Id,
            ["username"] = account.UserName,
            ["email"] = account.Email,
            ["cluster_id"] = 1
        },
        ["token"] = IssueToken(account),
        ["org"] = account.Org is { } org ? new JsonObject { ["id"] = org["id"]!.DeepClone(), ["name"] = org["name"]!.DeepClone() } : null
    };

    /// <summary>
    /// The account of the raw token in the Authorization header, when it is known and not expired.
    /// </summary>
    public Account? Authenticate(HttpRequest request) => FindByToken(request.Headers.Authorization.ToString());

    public Account? FindByToken(string token) =>
        _tokens.TryGetValue(token, out var entry) && entry.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            ? entry.Account
            : null;

    public JsonArray Nodes(int nodePort) => new(data["nodes"]!.AsArray().Select(n =>
    {
        // A node listed without an address in data.json is this stand-in's own node.
        var copy = n!.DeepClone().AsObject();
        if (!copy.ContainsKey("ip"))
        {
            copy["ip"] = "127.0.0.1";
            copy["port"] = nodePort;
        }

        return (JsonNode)copy;
    }).ToArray());

    /// <summary>
    /// Each account keeps one overlay address; the call also records the calling device.
    /// </summary>
    public JsonObject Acquire(Account account, HttpRequest request)
    {
        var network = data["network"]!.AsObject();
        var did = request.Headers["X-DID"].ToString();
        _devices[did] = new JsonObject
        {
            ["id"] = account.Id,
            ["hostname"] = request.Headers["X-NAME"].ToString(),
            ["platform"] = request.Headers["X-PLATFORM"].ToString(),
            ["ip_addr"] = account.OverlayIp,
            ["device_id"] = did,
            ["active_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        return new JsonObject
        {
            ["ip"] = account.OverlayIp,
            ["cidrs"] = network["cidrs"]!.DeepClone(),
            ["direct_route"] = DirectRoutes(),
            ["running"] = 1
        };
    }

    public JsonArray Devices(Account account) =>
        new(_devices.Values.Where(d => (long)d["id"]! == account.Id).Select(d => (JsonNode)d.DeepClone()).ToArray());

    public JsonArray Unbind(Account account, string did)
    {
        if (_devices.TryGetValue(did, out var device) && (long)device["id"]! == account.Id)
        {
            _devices.TryRemove(did, out _);
        }

        return Devices(account);
    }

    public JsonObject Peers()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var devices = data["devices"]!.AsArray().Select(d =>
        {
            var copy = d!.DeepClone().AsObject();
            copy["active_at"] = now - 30;
            return (JsonNode)copy;
        }).Concat(_devices.Values.Select(d => (JsonNode)d.DeepClone()));
        var edges = data["edges"]!.AsArray().Select(e =>
        {
            var copy = e!.DeepClone().AsObject();
            copy["last_active"] = now - 30;
            return (JsonNode)copy;
        });
        return new JsonObject { ["devices"] = new JsonArray(devices.ToArray()), ["edges"] = new JsonArray(edges.ToArray()) };
    }

    /// <summary>
    /// A member of an organisation sees its links; anyone else is a visitor.
    /// </summary>
    public JsonObject NavLinks(Account account) => new()
    {
        ["team"] = account.Org is not null,
        ["intro_url"] = data["nav"]!["intro_url"]!.DeepClone(),
        ["links"] = account.Org is not null ? data["nav"]!["links"]!.DeepClone() : new JsonArray()
    };

    public JsonObject Renew(string ip, string uniqueId)
    {
        var renew = data["renew"]!.DeepClone().AsObject();
        renew["ip"] = ip;
        renew["uniq"] = uniqueId;
        return renew;
    }

    public JsonObject? FindOrg(string key) =>
        data["orgs"]!.AsArray().FirstOrDefault(o => string.Equals((string?)o!["key"], key.Trim(), StringComparison.OrdinalIgnoreCase))?.AsObject();

    public string? IssueSsoCode(string orgKey)
    {
        if (FindOrg(orgKey) is null)
        {
            return null;
        }

        var code = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _ssoCodes[code] = orgKey;
        return code;
    }

    /// <summary>
    /// A code is good once; it signs in the organisation's member account.
    /// </summary>
    public Account? RedeemSsoCode(string code)
    {
        if (!_ssoCodes.TryRemove(code, out var orgKey) || FindOrg(orgKey) is not { } org)
        {
            return null;
        }

        lock (_sync)
        {
            var userName = $"{orgKey}-member";
            return _accounts.FirstOrDefault(a => a.UserName == userName)
                   ?? AddAccount(userName, $"{userName}@{orgKey}.example", string.Empty, org);
        }
    }

    /// <summary>
    /// Direct routes whose port is 0 get the port the site server actually listens on.
    /// </summary>
    public JsonObject DirectRoutes()
    {
        var routes = data["network"]!["direct_route"]!.DeepClone().AsObject();
        foreach (var (_, route) in routes)
        {
            if (SitePorts.TryGetValue((string)route!["cipher"]!, out var port))
            {
                route["port"] = port;
            }
        }

        return routes;
    }

    public ConcurrentDictionary<string, int> SitePorts { get; } = new();

    /// <summary>
    /// The shared secret of the node, which the node list hands out as its public key.
    /// </summary>
    public string NodeSecret => (string)data["nodes"]![0]!["public_key"]!;

    private Account AddAccount(string userName, string email, string passwordHash, JsonObject? org)
    {
        var first = IPAddress.Parse((string)data["network"]!["first_ip"]!).GetAddressBytes();
        var offset = _accounts.Count;
        first[3] = (byte)(first[3] + offset % 200);
        first[2] = (byte)(first[2] + offset / 200);
        var account = new Account(_accounts.Count + 1, userName, email, passwordHash, org, new IPAddress(first).ToString());
        _accounts.Add(account);
        return account;
    }
}
