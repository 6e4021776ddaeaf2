/*
 * Holds the shared constants, JSON settings and message shapes for a remote-desktop control
 * channel: ControlRequest carries a command with optional arguments, and ControlEvent carries the
 * reply or a streamed output line.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaVex.RemoteDesktop.Protocol;

public static class ControlProtocol
{
    public const string PipeName = "DrasaVex.RemoteDesktop";
    /// <summary>
    /// 1.5 seconds.
    /// </summary>
    public const int ConnectTimeoutMilliseconds = 1500;
    /// <summary>
    /// Names are written in camelCase and read without regard to case. Null properties are left
    /// out, so an unset Pin or Bind is not sent.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

public sealed class ControlRequest
{
    public string Command { get; set; } = string.Empty;
    public string? Pin { get; set; }
    /// <summary>
    /// -1 is the default when no session is given. The property is not nullable, so it is always
    /// serialized.
    /// </summary>
    public int ShellSessionId { get; set; } = -1;
    public string? Bind { get; set; }
}

public sealed class ControlEvent
{
    /// <summary>
    /// Pins the wire name to "event" whatever naming policy is used.
    /// </summary>
    [JsonPropertyName("event")]
    public string Event { get; set; } = string.Empty;
    public string? Command { get; set; }
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string? Line { get; set; }
    public int? ExitCode { get; set; }
    public int? SessionId { get; set; }
}
