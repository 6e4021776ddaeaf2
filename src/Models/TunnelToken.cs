using System.Text.Json.Serialization;

namespace DrasaVex.Models;

/// <summary>
/// 隧道认证 Token 模型。
/// 对应服务端隧道 Token 的反序列化结构。
/// </summary>
public sealed partial class TunnelToken {
  /// <summary>
  /// 应用 ID。
  /// </summary>
  [JsonPropertyName( "app_id" )]
  public long AppId { get; set; }

  /// <summary>
  /// 用户 ID。
  /// </summary>
  [JsonPropertyName( "user_id" )]
  public long UserId { get; set; }

  /// <summary>
  /// 隧道认证令牌字符串。
  /// </summary>
  [JsonPropertyName( "token" )]
  public string Token { get; set; } = null!;

  /// <summary>
  /// Token 过期时间戳，单位为秒。
  /// </summary>
  [JsonPropertyName( "expired_in" )]
  public long ExpiredAt { get; set; }
}
