using System.Text.Json.Serialization;

namespace DrasaVex.Models;

/// <summary>
/// 隧道续期请求模型。
/// </summary>
public sealed class TunnelRenewRequest {
  /// <summary>
  /// 客户端当前分配的 IP 地址。
  /// </summary>
  [JsonPropertyName( "ip" )]
  public string Ip { get; set; } = null!;

  /// <summary>
  /// 客户端设备唯一标识。
  /// </summary>
  [JsonPropertyName( "uniq_id" )]
  public string UniqueId { get; set; } = null!;

  /// <summary>
  /// 所属组织 ID。
  /// </summary>
  [JsonPropertyName( "org_id" )]
  public string OrgId { get; set; } = null!;
}
