using System.Text.Json.Serialization;

namespace DrasaVex.Models;

/// <summary>
/// 隧道续期结果模型。
/// </summary>
public sealed partial class TunnelRenewResult {
  /// <summary>
  /// 本次续期确认或分配的客户端 IP 地址。
  /// </summary>
  [JsonPropertyName( "ip" )]
  public string Ip { get; set; } = null!;

  /// <summary>
  /// 当前可访问的路由网段列表。
  /// </summary>
  [JsonPropertyName( "routes" )]
  public List<string> Routes { get; set; } = null!;

  /// <summary>
  /// 服务端确认的客户端设备唯一标识。
  /// </summary>
  [JsonPropertyName( "uniq" )]
  public string UniqueId { get; set; } = null!;

  /// <summary>
  /// 当前组织或团队下发的 DNS 配置。
  /// </summary>
  [JsonPropertyName( "team_dns" )]
  public TeamDns TeamDns { get; set; } = null!;

  /// <summary>
  /// 当前组织或团队下发的带宽限流配置。
  /// </summary>
  [JsonPropertyName( "rate_limit" )]
  public TeamRateLimit RateLimit { get; set; } = null!;
}
