using System.Text.Json.Serialization;

namespace DrasaVex.Models;

/// <summary>
/// 团队导航页接口的返回数据。
/// </summary>
public sealed class TeamNavResult
{
    /// <summary>
    /// 是否为团队成员；<c>false</c> 表示访客，只展示固定链接。
    /// </summary>
    [JsonPropertyName("team")]
    public bool Team { get; set; }

    /// <summary>
    /// 介绍文档的地址。
    /// </summary>
    [JsonPropertyName("intro_url")]
    public string IntroUrl { get; set; } = string.Empty;

    [JsonPropertyName("links")]
    public List<TeamNavLink> Links { get; set; } = [];
}

/// <summary>
/// 团队导航页中的一条链接。
/// </summary>
public sealed class TeamNavLink
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// 图标上显示的字；为空时取名称的首字。
    /// </summary>
    [JsonIgnore]
    public string? InitialOverride { get; set; }

    [JsonIgnore]
    public string Initial => !string.IsNullOrWhiteSpace(InitialOverride)
        ? InitialOverride
        : Name.Length > 0 ? Name[..1] : "?";
}
