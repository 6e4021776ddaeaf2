/*
 * Plain data classes that System.Text.Json maps to snake_case JSON through the JsonPropertyName
 * attribute on each property, so renaming a C# property leaves the wire name unchanged, while
 * editing an attribute string changes which JSON field binds. The classes are partial, so other
 * members may be declared elsewhere; the ones here hold no logic or shared state. String and
 * object properties start as empty strings or new instances, so a field absent from the JSON keeps
 * that default instead of null, while nullable properties stay null when absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaVex.Models
{
    // --- Response DTOs ---

    public partial class TunnelUser
    {
        /// <summary>
        /// A missing expired_at leaves 0 here.
        /// </summary>
        [JsonPropertyName("expired_at")]
        public long ExpiredAt { get; set; }
    }

    public partial class TunnelOrganization
    {
        [JsonPropertyName("circle_key")]
        public string CircleKey { get; set; } = string.Empty;

        /// <summary>
        /// Declared bool, so the JSON value has to be true or false rather than a number.
        /// </summary>
        [JsonPropertyName("use_dns")]
        public bool UseDns { get; set; }

        [JsonPropertyName("enable_traffic_stats")]
        public bool EnableTrafficStats { get; set; }

        [JsonPropertyName("expired_at")]
        public long ExpiredAt { get; set; }
    }

    public partial class TunnelNode
    {
        [JsonPropertyName("hostname")]
        public string Hostname { get; set; } = string.Empty;

        [JsonPropertyName("ip")]
        public string Ip { get; set; } = string.Empty;

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("public_key")]
        public string PublicKey { get; set; } = string.Empty;

        /// <summary>
        /// 0 免费，1 自建，2 付费；null 表示未知。
        /// </summary>
        [JsonPropertyName("node_type")]
        public int? NodeType { get; set; }
    }

    public partial class TunnelDirectRoute
    {
        [JsonPropertyName("address")]
        public string Address { get; set; } = string.Empty;

        [JsonPropertyName("port")]
        public int Port { get; set; }

        /// <summary>
        /// Declared int rather than bool, so the JSON value has to be a number such as 0 or 1; true
        /// or false would not bind.
        /// </summary>
        [JsonPropertyName("show_as_local")]
        public int ShowAsLocal { get; set; }

        /// <summary>
        /// Endpoint of the site's direct server; an IPv6 literal is allowed.
        /// </summary>
        [JsonPropertyName("ip")]
        public string? Ip { get; set; }

        /// <summary>
        /// Shared secret the direct session's data key is derived from.
        /// </summary>
        [JsonPropertyName("cipher")]
        public string? Cipher { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    public partial class TunnelNodeListResult
    {
        /// <summary>
        /// Absent from the JSON, this keeps an empty TunnelOrganization, but an explicit JSON null
        /// replaces it with null.
        /// </summary>
        [JsonPropertyName("organization")]
        public TunnelOrganization Organization { get; set; } = new();

        [JsonPropertyName("device")]
        public TunnelDevice Device { get; set; } = new();
    }

    public partial class TunnelDevice
    {
        /// <summary>
        /// Numeric id, separate from the string DeviceId below.
        /// </summary>
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; } = string.Empty;

        [JsonPropertyName("online")]
        public bool Online { get; set; }

        [JsonPropertyName("platform")]
        public string? Platform { get; set; }

        /// <summary>
        /// The id the device sends as X-DID, so the current device can be recognised in the list.
        /// </summary>
        [JsonPropertyName("device_id")]
        public string? DeviceId { get; set; }

        /// <summary>
        /// Unix seconds of the last activity; 0 or less means never active.
        /// </summary>
        [JsonPropertyName("active_at")]
        public long ActiveAt { get; set; }
    }

    public partial class TunnelEdge
    {
        /// <summary>
        /// Typed long like TunnelDevice.Id, not string like TunnelDevice.DeviceId.
        /// </summary>
        [JsonPropertyName("from_device_id")]
        public long FromDeviceId { get; set; }

        [JsonPropertyName("to_device_id")]
        public long ToDeviceId { get; set; }

        [JsonPropertyName("maybe_port_mapping")]
        public bool MaybePortMapping { get; set; }
    }

    public partial class TunnelNetwork
    {
        [JsonPropertyName("networks")]
        public List<string> Networks { get; set; } = new();

        /// <summary>
        /// Each key of the JSON object becomes a dictionary key mapped to its TunnelDirectRoute.
        /// </summary>
        [JsonPropertyName("direct_route")]
        public Dictionary<string, TunnelDirectRoute> DirectRoute { get; set; } = new();

        [JsonPropertyName("dhcp")]
        public int Dhcp { get; set; }

        /// <summary>
        /// This device's overlay address.
        /// </summary>
        [JsonPropertyName("ip")]
        public string? Ip { get; set; }
    }
}
