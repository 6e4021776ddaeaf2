using System.Text.Json.Serialization;

namespace DrasaVex.Models;

/// <summary>
/// 组织或团队下发的 DNS 配置：这些域名的解析交给这些 DNS 服务器。
/// </summary>
public sealed class TeamDns
{
    [JsonPropertyName("domains")]
    public List<string> Domains { get; set; } = [];

    [JsonPropertyName("servers")]
    public List<string> Servers { get; set; } = [];
}
