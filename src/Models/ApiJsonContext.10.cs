using System.Text.Json.Serialization;
using DrasaVex.Services;

namespace DrasaVex.Models;

// Source-generated System.Text.Json context: only the types listed here get generated metadata, so
// each new request, result or ApiResult<T> shape sent or read must be added.
// PropertyNameCaseInsensitive applies to reading only; property names are written as declared.
// Closed generics such as ApiResult<List<TunnelDevice>> need their own entry because registering
// the element type or ApiResult<T> alone does not cover them.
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
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
internal partial class ApiJsonContext : JsonSerializerContext
{
}
