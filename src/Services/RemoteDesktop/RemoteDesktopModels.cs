/*
 * Defines the exception type for remote desktop failures and the fixed set of transfer quality
 * levels. Each level is either the unlimited original or a maximum width and height, and a level
 * can be looked up by its Id, with unknown or null Ids falling back to the default.
 */
namespace DrasaVex.Services.RemoteDesktop;

public sealed class RemoteDesktopException : Exception
{
    public RemoteDesktopException(string message)
        : base(message)
    {
    }

    public RemoteDesktopException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// 远程桌面传输清晰度档位：原画或一个最大分辨率上限。
/// </summary>
public sealed record RemoteDesktopQuality(string Id, string Label, int MaxWidth, int MaxHeight)
{
    /// <summary>原画：不设分辨率上限。</summary>
    public static RemoteDesktopQuality Original { get; } = new("original", "原画", 0, 0);

    /// <summary>可选档位，从原画起按分辨率递降排列。</summary>
    public static IReadOnlyList<RemoteDesktopQuality> All { get; } =
    [
        Original,
        new RemoteDesktopQuality("1440p", "2560 × 1440", 2560, 1440),
        new RemoteDesktopQuality("1080p", "1920 × 1080", 1920, 1080),
        new RemoteDesktopQuality("720p", "1280 × 720", 1280, 720),
    ];

    /// <summary>
    /// FromId returns this for any unmatched Id, so changing it also changes the fallback for
    /// unknown Ids.
    /// </summary>
    public static RemoteDesktopQuality Default => Original;

    /// <summary>是否设置了上限——原画档位为 <see langword="false"/>。</summary>
    public bool HasLimit => MaxWidth > 0 || MaxHeight > 0;

    /// <summary>
    /// 按档位 Id 还原档位；未知 Id 回落到默认档位。
    /// </summary>
    public static RemoteDesktopQuality FromId(string? id)
        => All.FirstOrDefault(quality => string.Equals(quality.Id, id, StringComparison.Ordinal)) ?? Default;

    /// <summary>
    /// String conversion yields only the label, for example "1920 × 1080" rather than the Id
    /// "1080p".
    /// </summary>
    public override string ToString() => Label;
}
