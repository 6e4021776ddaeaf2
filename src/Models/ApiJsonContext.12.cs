using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaVex.Models;

// Source-generated serialization context: only the types listed here get compile-time metadata, so
// any model or generic instantiation sent or parsed through this context, such as a new
// ApiResult<T> or List<T>, must be added as its own attribute or serialization of it fails at
// runtime. Property names match regardless of case, so server fields differing only in casing
// still bind.
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(LoginResult))]
[JsonSerializable(typeof(TunnelUser))]
[JsonSerializable(typeof(TunnelToken))]
[JsonSerializable(typeof(TunnelOrganization))]
[JsonSerializable(typeof(TunnelNode))]
[JsonSerializable(typeof(TunnelDirectRoute))]
[JsonSerializable(typeof(TunnelNodeListResult))]
[JsonSerializable(typeof(TunnelDevice))]
[JsonSerializable(typeof(TunnelEdge))]
[JsonSerializable(typeof(TunnelPeersResult))]
[JsonSerializable(typeof(TunnelNetwork))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(RegisterResult))]
[JsonSerializable(typeof(TunnelRenewRequest))]
[JsonSerializable(typeof(TunnelRenewResult))]
[JsonSerializable(typeof(List<TunnelDevice>))]
[JsonSerializable(typeof(List<TunnelEdge>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(Dictionary<string, TunnelDirectRoute>))]
[JsonSerializable(typeof(List<TunnelNode>))]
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
[JsonSerializable(typeof(SsoAuthorizeRequest))]
[JsonSerializable(typeof(SsoTokenRequest))]
[JsonSerializable(typeof(ApiResult<SsoAuthorizeResult>))]
internal partial class ApiJsonContext : JsonSerializerContext;
