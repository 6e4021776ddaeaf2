/*
 * Plain data types that carry JSON between the client and the tunnel API through System.Text.Json
 * property-name mappings, plus two result types for detected software and network diagnosis steps
 * that have no JSON name mappings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaVex.Models;

/// <summary>
/// 隧道 API 通用响应结构
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public sealed class ApiResult<T>
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }

    /// <summary>
    /// Success means exactly code 10000; a response without a "code" field leaves the default 0,
    /// which reads as failure.
    /// </summary>
    public bool IsSuccess => Code == 10000;
}

/// <summary>
/// 已检测到的第三方网络软件
/// </summary>
public sealed class DetectedThirdPartyNetworkSoftware
{
    public required string Name { get; init; }

    public required IReadOnlyList<string> Evidence { get; init; }
}

/// <summary>
/// 登录请求
/// </summary>
public sealed class LoginRequest
{
    /// <summary>
    /// The user name is sent under the "email" key; null! only silences nullability warnings, so
    /// callers must set it before serializing.
    /// </summary>
    [JsonPropertyName("email")]
    public string UserName { get; set; } = null!;

    [JsonPropertyName("password")]
    public string Password { get; set; } = null!;

    /// <summary>
    /// 动态口令 (两步验证代码)
    /// </summary>
    [JsonPropertyName("pass_code")]
    public string? TwoFactorCode { get; set; }
}

/// <summary>
/// 登录响应数据
/// </summary>
public sealed partial class LoginResult
{
    [JsonPropertyName("user")]
    public TunnelUser? User { get; set; }

    [JsonPropertyName("token")]
    public TunnelToken? Token { get; set; }

    [JsonPropertyName("org")]
    public TunnelOrganization? Organization { get; set; }

    [JsonPropertyName("access_saas")]
    public int AccessSaas { get; set; }

    [JsonPropertyName("access_vlan")]
    public int AccessVlan { get; set; }
}

/// <summary>
/// 网络诊断检查结果
/// </summary>
public sealed class NetworkDiagnosisStepResult
{
    public required string Name { get; init; }

    /// <summary>
    /// Not marked required, so an unset Status holds the enum's zero value.
    /// </summary>
    public NetworkDiagnosisStepStatus Status { get; init; }

    public required string Detail { get; init; }
}
