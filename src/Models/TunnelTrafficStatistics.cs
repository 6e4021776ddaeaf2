namespace DrasaVex.Models;

/// <summary>
/// 隧道流量统计。
/// </summary>
/// <param name="UploadBytes">累计上传字节数。</param>
/// <param name="DownloadBytes">累计下载字节数。</param>
public readonly record struct TunnelTrafficStatistics(
    long UploadBytes,
    long DownloadBytes );
