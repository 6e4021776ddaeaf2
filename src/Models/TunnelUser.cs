using System.Text.Json.Serialization;

namespace DrasaVex.Models;

/// <summary>
/// 隧道用户模型。
/// 对应当前 Token 对应用户在服务端数据库中的记录。
/// </summary>
public sealed partial class TunnelUser {
  /// <summary>
  /// 记录 ID。
  /// </summary>
  [JsonPropertyName( "id" )]
  public long Id { get; set; }

  /// <summary>
  /// 用户 ID。
  /// </summary>
  [JsonPropertyName( "user_id" )]
  public long UserId { get; set; }

  /// <summary>
  /// 应用 ID。
  /// </summary>
  [JsonPropertyName( "app_id" )]
  public long AppId { get; set; }

  /// <summary>
  /// 边缘节点 ID。
  /// </summary>
  [JsonPropertyName( "edge_id" )]
  public long EdgeId { get; set; }

  /// <summary>
  /// 集群 ID。
  /// </summary>
  [JsonPropertyName( "cluster_id" )]
  public long ClusterId { get; set; }

  /// <summary>
  /// 用户名。
  /// </summary>
  [JsonPropertyName( "username" )]
  public string Username { get; set; } = null!;

  /// <summary>
  /// 电子邮箱地址。
  /// </summary>
  [JsonPropertyName( "email" )]
  public string? Email { get; set; }

  /// <summary>
  /// 账号状态。
  /// </summary>
  [JsonPropertyName( "status" )]
  public int Status { get; set; }

  /// <summary>
  /// 最近一次登录时间戳。
  /// </summary>
  [JsonPropertyName( "last_login" )]
  public long? LastLogin { get; set; }

  /// <summary>
  /// 最近一次活跃时间戳。
  /// </summary>
  [JsonPropertyName( "last_active" )]
  public long? LastActive { get; set; }

  /// <summary>
  /// 用户角色。
  /// </summary>
  [JsonPropertyName( "role" )]
  public int Role { get; set; }

  /// <summary>
  /// 创建时间戳。
  /// </summary>
  [JsonPropertyName( "created_at" )]
  public long CreatedAt { get; set; }

  /// <summary>
  /// 最近一次更新时间戳。
  /// </summary>
  [JsonPropertyName( "updated_at" )]
  public long UpdatedAt { get; set; }

  /// <summary>
  /// 删除时间戳。
  /// </summary>
  [JsonPropertyName( "deleted_at" )]
  public long? DeletedAt { get; set; }

  /// <summary>
  /// TOTP 验证状态。
  /// </summary>
  [JsonPropertyName( "totp_status" )]
  public int TotpStatus { get; set; }

  /// <summary>
  /// TOTP 配置链接。
  /// </summary>
  [JsonPropertyName( "totp_url" )]
  public string? TotpUrl { get; set; }

  /// <summary>
  /// 用户来源标记。
  /// </summary>
  [JsonPropertyName( "source" )]
  public int Source { get; set; }
}
