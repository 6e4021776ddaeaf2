using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DrasaVex.Models;

// Source-generated metadata for every API shape, so serialization needs no runtime reflection. A
// type missing from this list, including each closed generic such as ApiResult<T> or List<T>,
// cannot be serialized through this context. Property names match case-insensitively, so a reply
// field spelled "Token" or "token" binds the same property. A new request or reply type needs its
// own entry here.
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
