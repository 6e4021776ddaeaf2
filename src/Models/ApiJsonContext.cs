/*
 * Declares a System.Text.Json source-generation context, so the API's envelope, request and entity
 * types get serialization metadata at compile time instead of through runtime reflection. Each
 * closed generic type, such as every ApiResult<T> variant, must be listed on its own because the
 * generator only emits metadata for types named here. Callers pass this context or its typed info
 * properties to JsonSerializer.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DrasaVex.Models;

// Case-insensitive matching lets incoming JSON such as "token" or "TOKEN" bind to a property named
// Token when deserializing through this context.
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
// 通用接口响应
[JsonSerializable(typeof(ApiResult<LoginResult>))]
[JsonSerializable(typeof(ApiResult<TunnelToken>))]
[JsonSerializable(typeof(ApiResult<TunnelNodeListResult>))]
[JsonSerializable(typeof(ApiResult<TunnelNetwork>))]
[JsonSerializable(typeof(ApiResult<TunnelRenewResult>))]
[JsonSerializable(typeof(ApiResult<List<TunnelDevice>>))]
[JsonSerializable(typeof(ApiResult<TunnelPeersResult>))]
[JsonSerializable(typeof(ApiResult<RegisterResult>))]
[JsonSerializable(typeof(ApiResult<List<string>>))]
[JsonSerializable(typeof(ApiResult<TeamNavResult>))]
// SSO 请求/响应
[JsonSerializable(typeof(SsoAuthorizeRequest))]
[JsonSerializable(typeof(SsoTokenRequest))]
[JsonSerializable(typeof(ApiResult<SsoAuthorizeResult>))]
// 请求体与结果
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(LoginResult))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(RegisterResult))]
[JsonSerializable(typeof(TunnelRenewRequest))]
[JsonSerializable(typeof(TunnelRenewResult))]
// 原始类型集合
[JsonSerializable(typeof(List<TunnelDevice>))]
[JsonSerializable(typeof(List<TunnelEdge>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(Dictionary<string, TunnelDirectRoute>))]
[JsonSerializable(typeof(List<TunnelNode>))]
// 实体
[JsonSerializable(typeof(TunnelUser))]
[JsonSerializable(typeof(TunnelToken))]
[JsonSerializable(typeof(TunnelOrganization))]
[JsonSerializable(typeof(TunnelNetwork))]
[JsonSerializable(typeof(TunnelNode))]
[JsonSerializable(typeof(TunnelDevice))]
[JsonSerializable(typeof(TunnelEdge))]
[JsonSerializable(typeof(TunnelPeersResult))]
[JsonSerializable(typeof(TunnelDirectRoute))]
[JsonSerializable(typeof(TunnelNodeListResult))]
internal partial class ApiJsonContext : JsonSerializerContext;
