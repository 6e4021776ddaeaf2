/*
 * Maps one JSON status event onto typed properties. System.Text.Json binds each property by the
 * lowercase or snake_case name in its attribute, not by the property name, for example queued_ms
 * to QueuedMs. Every property except Time is nullable, so a key missing from the JSON leaves null,
 * while a missing time leaves 0.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaVex.Services.RemoteDesktop;

/// <summary>
/// Typed schema of one status event.
/// </summary>
public sealed class BeaconStatusEvent
{
    [JsonPropertyName("event")]
    public string? Event { get; set; }

    [JsonPropertyName("time")]
    public long Time { get; set; }

    [JsonPropertyName("port")]
    public int? Port { get; set; }

    [JsonPropertyName("peer")]
    public string? Peer { get; set; }

    [JsonPropertyName("client")]
    public string? Client { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("clean")]
    public bool? Clean { get; set; }

    [JsonPropertyName("width")]
    public int? Width { get; set; }

    [JsonPropertyName("height")]
    public int? Height { get; set; }

    [JsonPropertyName("fps")]
    public int? Fps { get; set; }

    [JsonPropertyName("mbps")]
    public double? Mbps { get; set; }

    [JsonPropertyName("queued_ms")]
    public long? QueuedMs { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
