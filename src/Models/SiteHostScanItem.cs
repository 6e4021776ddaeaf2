namespace DrasaVex.Models;

/// <summary>
/// 站点网段扫描中的一台主机。
/// </summary>
/// <param name="Address">主机地址。</param>
/// <param name="Alive">是否有端口应答。</param>
/// <param name="LatencyMs">应答耗时（毫秒），仅在存活时有意义。</param>
public sealed record SiteHostScanItem(string Address, bool Alive, long LatencyMs);
