/*
 * Adds the stored session token as the raw Authorization header to every request except those
 * whose path ends with the login endpoint; with no usable token the request goes on unchanged.
 */
using System.Net.Http;
using DrasaVex.Helpers;

namespace DrasaVex.Services;

/// <summary>
/// 为已登录的 API 请求补齐 Authorization 头。
/// </summary>
public sealed class AuthorizationDelegatingHandler : DelegatingHandler
{
    private const string LoginPathSuffix = "/user/login";

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        if (ShouldAttachAuthorization(request) && TryGetAuthorizationToken(out var token))
        {
            request.Headers.TryAddWithoutValidation("Authorization", token);
        }

        return base.SendAsync(request, cancellationToken);
    }

    private static bool ShouldAttachAuthorization(HttpRequestMessage request)
    {
        var path = request.RequestUri?.AbsolutePath;
        // A request without a URI or path still gets the token, since only a login path opts out.
        if (string.IsNullOrEmpty(path))
        {
            return true;
        }

        // 登录接口不带会话令牌。
        return !path.EndsWith(LoginPathSuffix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetAuthorizationToken(out string token)
    {
        // Token stays empty whenever false is returned, including when reading settings throws.
        token = string.Empty;

        try
        {
            var value = SettingsHelper.Current.CurrentToken?.Token;
            // Null or whitespace tokens count as absent, so no empty Authorization header is sent.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            token = value;
            return true;
        }
        catch (InvalidOperationException)
        {
            // 设置尚不可用时跳过鉴权头。
            return false;
        }
    }
}
