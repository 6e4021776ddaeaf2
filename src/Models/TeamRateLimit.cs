using System.Text.Json.Serialization;

namespace DrasaVex.Models;

/// <summary>
/// 组织或团队下发的带宽限流配置，单位为字节每秒，0 表示不限。
/// </summary>
public sealed class TeamRateLimit
{
    [JsonPropertyName("upload")]
    public long UploadBytesPerSecond { get; set; }

    [JsonPropertyName("download")]
    public long DownloadBytesPerSecond { get; set; }
}
