/*
 * Defines the JSON shapes exchanged with a remote API: login and user data, access tokens with
 * their organization, nodes with direct routes, network peers, registration, renewal and desktop
 * SSO authorization. Each property is bound to its wire key with JsonPropertyName, so C# names can
 * differ from keys that mix snake_case and camelCase. The types only hold data: callers serialize
 * requests such as RegisterRequest and the SSO records, and deserialize responses into the result
 * classes. The SSO records use the property: target so the attributes reach the generated
 * properties, and SsoTokenRequest defaults Code to an empty string and Bind and CodeVerifier to
 * null. Autologin has no attribute, so its key follows the serializer's naming policy, or stays
 * "Autologin" without one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaVex.Models;

// ── Login ────────────────────────────────────────────────────

public partial class LoginResult
{
    /// <summary>
    /// Unlike most keys in this file, these are camelCase. The null! only silences nullable
    /// warnings, so if the response lacks the key the property is still null at runtime.
    /// </summary>
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = null!;

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; } = null!;
}

public partial class TunnelUser
{
    [JsonPropertyName("nick_name")]
    public string? NickName { get; set; }

    /// <summary>
    /// These flags are real JSON booleans; System.Text.Json throws if the server sends 0 or 1 here,
    /// unlike the int flags on nodes and devices.
    /// </summary>
    [JsonPropertyName("has_password")]
    public bool HasPassword { get; set; }

    [JsonPropertyName("email_verified")]
    public bool EmailVerified { get; set; }
}

// ── Token ────────────────────────────────────────────────────

public partial class TunnelToken
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; } = null!;

    [JsonPropertyName("key_sn")]
    public string KeySn { get; set; } = null!;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("last_active")]
    public long LastActive { get; set; }

    [JsonPropertyName("node")]
    public long Node { get; set; }

    [JsonPropertyName("device_limit")]
    public int DeviceLimit { get; set; }

    [JsonPropertyName("traffic_limit")]
    public long TrafficLimit { get; set; }

    [JsonPropertyName("traffic_used")]
    public long TrafficUsed { get; set; }

    [JsonPropertyName("org_id")]
    public long OrgId { get; set; }

    [JsonPropertyName("org")]
    public TunnelOrganization? Org { get; set; }

    /// <summary>
    /// The default survives only when the key is absent; an explicit JSON null replaces it with
    /// null.
    /// </summary>
    [JsonPropertyName("cipher")]
    public string Cipher { get; set; } = "AES-128-GCM";

    [JsonPropertyName("direct_for_physical_ip_allowlist")]
    public List<string>? DirectForPhysicalIpAllowlist { get; set; }

    [JsonPropertyName("direct_for_physical_ip_denylist")]
    public List<string>? DirectForPhysicalIpDenylist { get; set; }

    /// <summary>自动登录 Cookie 值，仅登录响应时返回</summary>
    public string? Autologin { get; set; }
}

public partial class TunnelOrganization
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    /// <summary>
    /// An int rather than a bool, so the wire value is a number, not true or false.
    /// </summary>
    [JsonPropertyName("is_default")]
    public int IsDefault { get; set; }
}

// ── Node ─────────────────────────────────────────────────────

public partial class TunnelNode
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    [JsonPropertyName("region")]
    public int Region { get; set; }

    [JsonPropertyName("server")]
    public string Server { get; set; } = null!;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("online")]
    public int Online { get; set; }

    [JsonPropertyName("cap")]
    public int Cap { get; set; }

    [JsonPropertyName("last_active")]
    public long LastActive { get; set; }

    /// <summary>
    /// EnableIpv6 and AllowEndpointIpv6 are numeric flags like Status and Online, whereas Vip and
    /// VipOnly below are JSON booleans.
    /// </summary>
    [JsonPropertyName("enable_ipv6")]
    public int EnableIpv6 { get; set; }

    [JsonPropertyName("allow_endpoint_ipv6")]
    public int AllowEndpointIpv6 { get; set; }

    [JsonPropertyName("direct_for_physical_ip_allowlist")]
    public List<string>? DirectForPhysicalIpAllowlist { get; set; }

    [JsonPropertyName("direct_for_physical_ip_denylist")]
    public List<string>? DirectForPhysicalIpDenylist { get; set; }

    /// <summary>
    /// Each JSON object key becomes a dictionary key, and its value pairs a host with a list of IP
    /// strings.
    /// </summary>
    [JsonPropertyName("direct_routes")]
    public Dictionary<string, TunnelDirectRoute>? DirectRoutes { get; set; }

    [JsonPropertyName("vip")]
    public bool Vip { get; set; }

    [JsonPropertyName("vip_only")]
    public bool VipOnly { get; set; }

    /// <summary>
    /// Nullable, so a node whose response omits ping keeps null instead of reading as 0.
    /// </summary>
    [JsonPropertyName("ping")]
    public int? Ping { get; set; }
}

public partial class TunnelDirectRoute
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = null!;

    /// <summary>
    /// Starts empty, so a missing key still leaves a list to iterate; an explicit JSON null would
    /// set it to null.
    /// </summary>
    [JsonPropertyName("ips")]
    public List<string> Ips { get; set; } = [];
}

public partial class TunnelNodeListResult
{
    [JsonPropertyName("nodes")]
    public List<TunnelNode> Nodes { get; set; } = [];

    /// <summary>
    /// Count and Total are stored as sent; nothing here checks them against the number of entries
    /// in Nodes.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("total")]
    public int Total { get; set; }
}

// ── Network ──────────────────────────────────────────────────

public partial class TunnelDevice
{
    /// <summary>
    /// Property names differ from wire keys here: mac_addr maps to Mac, ip_addr to Ip, and region
    /// further down to RegionId.
    /// </summary>
    [JsonPropertyName("mac_addr")]
    public string Mac { get; set; } = null!;

    [JsonPropertyName("ip_addr")]
    public string Ip { get; set; } = null!;

    [JsonPropertyName("physical_ip")]
    public string PhysicalIp { get; set; } = null!;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("emerg")]
    public int Emerg { get; set; }

    [JsonPropertyName("os_name")]
    public string? OsName { get; set; }

    [JsonPropertyName("os_version")]
    public string? OsVersion { get; set; }

    [JsonPropertyName("client_name")]
    public string? ClientName { get; set; }

    [JsonPropertyName("cipher")]
    public string? Cipher { get; set; }

    [JsonPropertyName("key_sn")]
    public string? KeySn { get; set; }

    [JsonPropertyName("timeout")]
    public long Timeout { get; set; }

    [JsonPropertyName("created_at")]
    public long CreatedAt { get; set; }

    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }

    [JsonPropertyName("require_ip")]
    public int RequireIp { get; set; }

    [JsonPropertyName("region")]
    public long RegionId { get; set; }

    [JsonPropertyName("is_static_ip")]
    public bool IsStaticIp { get; set; }
}

public partial class TunnelEdge
{
    /// <summary>
    /// Cidrs on an edge is one string, while TunnelNetwork.Cidrs is a list of strings.
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    /// <summary>e.g. "192.168.100.0/24"</summary>
    [JsonPropertyName("cidrs")]
    public string Cidrs { get; set; } = null!;

    [JsonPropertyName("last_active")]
    public long LastActive { get; set; }

    [JsonPropertyName("internal_ip")]
    public string InternalIp { get; set; } = null!;
}

public class TunnelPeersResult
{
    [JsonPropertyName("devices")]
    public List<TunnelDevice> Devices { get; set; } = [];

    [JsonPropertyName("edges")]
    public List<TunnelEdge> Edges { get; set; } = [];

    /// <summary>
    /// camelCase key, unlike the snake_case fields of the devices and edges it comes with.
    /// </summary>
    [JsonPropertyName("networkId")]
    public long NetworkId { get; set; }
}

public partial class TunnelNetwork
{
    [JsonPropertyName("cidrs")]
    public List<string> Cidrs { get; set; } = [];

    [JsonPropertyName("iid")]
    public long Iid { get; set; }

    [JsonPropertyName("running")]
    public int Running { get; set; }
}

// ── Register ──────────────────────────────────────────────────

/// <summary>/api/v1/user/signup 请求体</summary>
public sealed class RegisterRequest
{
    /// <summary>
    /// Sent as "username", so renaming the C# property does not change the request body.
    /// </summary>
    [JsonPropertyName("username")]
    public string UserName { get; set; } = null!;

    [JsonPropertyName("email")]
    public string Email { get; set; } = null!;

    [JsonPropertyName("password")]
    public string Password { get; set; } = null!;
}

/// <summary>/dh_tunnel/add 响应数据</summary>
public class RegisterResult
{
    [JsonPropertyName("time")]
    public long Time { get; set; }
}

// ── Renew ─────────────────────────────────────────────────────

public partial class TunnelRenewResult
{
    [JsonPropertyName("ttl")]
    public int Ttl { get; set; }

    [JsonPropertyName("require_ip")]
    public int RequireIp { get; set; }
}

// ── SSO 桌面端授权 ────────────────────────────────────────────

/// <summary>桌面端 SSO 授权请求</summary>
public record SsoAuthorizeRequest(
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("redirect_uri")] string RedirectUri,
    [property: JsonPropertyName("state")] string State
);

/// <summary>桌面端 SSO Token 交换请求</summary>
public record SsoTokenRequest(
    [property: JsonPropertyName("bind")] string? Bind = null,
    [property: JsonPropertyName("code")] string Code = "",
    [property: JsonPropertyName("codeVerifier")] string? CodeVerifier = null
);

/// <summary>桌面端 SSO 授权结果</summary>
public class SsoAuthorizeResult
{
    /// <summary>
    /// The id is a string here, while tokens, nodes and edges use numeric ids.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = null!;

    [JsonPropertyName("secret")]
    public string Secret { get; set; } = null!;

    [JsonPropertyName("createTime")]
    public long CreateTime { get; set; }

    /// <summary>
    /// The result reads redirectUri in camelCase, while SsoAuthorizeRequest sends redirect_uri in
    /// snake_case; both attribute values must stay as written.
    /// </summary>
    [JsonPropertyName("redirectUri")]
    public string RedirectUri { get; set; } = null!;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }
}
