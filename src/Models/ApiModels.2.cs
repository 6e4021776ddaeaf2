using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaVex.Models
{
    // --- Request DTOs ---

    public record LoginRequest(string Username, string Password);
    /// <summary>
    /// Serialized by the source-generated ApiJsonContext, so with no naming policy set the JSON
    /// names are the record parameter names as written, e.g. "Client" rather than "client".
    /// </summary>
    public record SsoAuthorizeRequest(string Client);
    public record SsoTokenRequest(string Code, string Client);

    // --- Response DTOs ---

    public class LoginResult
    {
        /// <summary>
        /// Defaults to an empty string, so a reply without "token" gives "" rather than null;
        /// callers that need a real token must check for empty.
        /// </summary>
        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// Nullable because the reply may leave it out; callers must handle null before reading the
        /// user's fields.
        /// </summary>
        [JsonPropertyName("user")]
        public TunnelUser? User { get; set; }
    }

    public class TunnelUser
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        /// <summary>
        /// Sent as a raw number; nothing here says whether it is seconds or milliseconds, so keep
        /// the long type and read it where it is used.
        /// </summary>
        [JsonPropertyName("expired_at")]
        public long ExpiredAt { get; set; }
    }

    public class TunnelToken
    {
        [JsonPropertyName("app_id")]
        public long AppId { get; set; }

        [JsonPropertyName("user_id")]
        public long UserId { get; set; }

        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// The JSON name is "expired_in" while the property is ExpiredAt; the attribute binds them,
        /// so renaming the property leaves the wire format unchanged, but changing the attribute
        /// breaks reading the token.
        /// </summary>
        [JsonPropertyName("expired_in")]
        public long ExpiredAt { get; set; }
    }

    public class TunnelOrganization
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("circle_key")]
        public string CircleKey { get; set; } = string.Empty;

        [JsonPropertyName("use_dns")]
        public bool UseDns { get; set; }

        [JsonPropertyName("enable_traffic_stats")]
        public bool EnableTrafficStats { get; set; }

        [JsonPropertyName("expired_at")]
        public long ExpiredAt { get; set; }
    }

    public class TunnelNode
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; } = string.Empty;

        [JsonPropertyName("ip")]
        public string Ip { get; set; } = string.Empty;

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("public_key")]
        public string PublicKey { get; set; } = string.Empty;
    }

    public class TunnelDirectRoute
    {
        [JsonPropertyName("address")]
        public string Address { get; set; } = string.Empty;

        [JsonPropertyName("port")]
        public int Port { get; set; }

        /// <summary>
        /// An int on the wire, not a bool; a JSON true or false here fails to deserialize.
        /// </summary>
        [JsonPropertyName("show_as_local")]
        public int ShowAsLocal { get; set; }
    }

    public class TunnelNodeListResult
    {
        /// <summary>
        /// Sub-objects and lists start as new instances, so a reply that leaves them out gives
        /// empty values rather than null.
        /// </summary>
        [JsonPropertyName("organization")]
        public TunnelOrganization Organization { get; set; } = new();

        [JsonPropertyName("device")]
        public TunnelDevice Device { get; set; } = new();

        [JsonPropertyName("nodes")]
        public List<TunnelNode> Nodes { get; set; } = new();
    }

    public class TunnelDevice
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; } = string.Empty;

        [JsonPropertyName("ip")]
        public string Ip { get; set; } = string.Empty;

        [JsonPropertyName("online")]
        public bool Online { get; set; }
    }

    public class TunnelEdge
    {
        [JsonPropertyName("from_device_id")]
        public long FromDeviceId { get; set; }

        [JsonPropertyName("to_device_id")]
        public long ToDeviceId { get; set; }

        /// <summary>
        /// Property names match JSON keys without regard to case, as set on ApiJsonContext, but the
        /// snake_case name still needs this attribute.
        /// </summary>
        [JsonPropertyName("maybe_port_mapping")]
        public bool MaybePortMapping { get; set; }
    }

    public class TunnelPeersResult
    {
        [JsonPropertyName("devices")]
        public List<TunnelDevice> Devices { get; set; } = new();

        [JsonPropertyName("edges")]
        public List<TunnelEdge> Edges { get; set; } = new();
    }

    public class TunnelNetwork
    {
        [JsonPropertyName("networks")]
        public List<string> Networks { get; set; } = new();

        /// <summary>
        /// Keyed by string; if the same key appears twice in the JSON, the generated converter
        /// decides what happens.
        /// </summary>
        [JsonPropertyName("direct_route")]
        public Dictionary<string, TunnelDirectRoute> DirectRoute { get; set; } = new();

        /// <summary>
        /// Kept as an int, not a bool, so any number the service sends is kept as it is.
        /// </summary>
        [JsonPropertyName("dhcp")]
        public int Dhcp { get; set; }
    }

    public class TunnelRenewResult
    {
        [JsonPropertyName("ip")]
        public string Ip { get; set; } = string.Empty;

        [JsonPropertyName("routes")]
        public List<string> Routes { get; set; } = new();

        [JsonPropertyName("uniq")]
        public string UniqueId { get; set; } = string.Empty;

        /// <summary>
        /// TeamDns and RateLimit are nullable; a reply without them leaves null, and code reading
        /// them must check first.
        /// </summary>
        [JsonPropertyName("team_dns")]
        public TeamDns? TeamDns { get; set; }

        /// <summary>
        /// Every type serialized or deserialized through ApiJsonContext, including each closed
        /// ApiResult&lt;T&gt; wrapper, needs its own JsonSerializable entry below; leave one out
        /// and the context has no metadata for that type.
        /// </summary>
        [JsonPropertyName("rate_limit")]
        public TeamRateLimit? RateLimit { get; set; }
    }

    // --- API 响应模板包装 ---

    [JsonSerializable(typeof(LoginRequest))]
    [JsonSerializable(typeof(LoginResult))]
    [JsonSerializable(typeof(TunnelToken))]
    [JsonSerializable(typeof(TunnelUser))]
    [JsonSerializable(typeof(TunnelOrganization))]
    [JsonSerializable(typeof(TunnelNode))]
    [JsonSerializable(typeof(TunnelDirectRoute))]
    [JsonSerializable(typeof(TunnelNodeListResult))]
    [JsonSerializable(typeof(TunnelDevice))]
    [JsonSerializable(typeof(TunnelEdge))]
    [JsonSerializable(typeof(TunnelPeersResult))]
    [JsonSerializable(typeof(TunnelNetwork))]
    [JsonSerializable(typeof(RegisterRequest))]
    [JsonSerializable(typeof(RegisterResult))]
    [JsonSerializable(typeof(TunnelRenewRequest))]
    [JsonSerializable(typeof(TunnelRenewResult))]
    [JsonSerializable(typeof(List<TunnelDevice>))]
    [JsonSerializable(typeof(List<TunnelEdge>))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(Dictionary<string, TunnelDirectRoute>))]
    [JsonSerializable(typeof(List<TunnelNode>))]
    [JsonSerializable(typeof(ApiResult<LoginResult>))]
    [JsonSerializable(typeof(ApiResult<TunnelToken>))]
    [JsonSerializable(typeof(ApiResult<TunnelNodeListResult>))]
    [JsonSerializable(typeof(ApiResult<TunnelNetwork>))]
    [JsonSerializable(typeof(ApiResult<TunnelRenewResult>))]
    [JsonSerializable(typeof(ApiResult<List<TunnelDevice>>))]
    [JsonSerializable(typeof(ApiResult<TunnelPeersResult>))]
    [JsonSerializable(typeof(ApiResult<RegisterResult>))]
    [JsonSerializable(typeof(ApiResult<List<string>>))]
    [JsonSerializable(typeof(ApiResult<TeamNavResult>))]
    [JsonSerializable(typeof(SsoAuthorizeRequest))]
    [JsonSerializable(typeof(SsoTokenRequest))]
    [JsonSerializable(typeof(ApiResult<SsoAuthorizeResult>))]
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    internal partial class ApiJsonContext : JsonSerializerContext
    {
    }
}
