/*
 * Wraps the account and tunnel-network HTTP API in typed async methods that report network,
 * timeout and JSON failures as an ApiResult instead of throwing them. Each public call passes a
 * lambda to ExecuteApiCallAsync, which catches transport errors. That lambda calls
 * SendAndParseAsync, which sends the request, turns HTTP 401 into an error result, parses the JSON
 * envelope and runs a success callback. Session state lives in SettingsHelper.Current (user,
 * token, organization) and is shared by every instance: login and SSO token calls write it,
 * refresh replaces only the token, and logout or a 401 on a session-bound call clears it.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DrasaVex.Helpers;
using DrasaVex.Models;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services;

/// <summary>
/// Every path below is relative, so the injected HttpClient must have a BaseAddress, or each
/// request throws before it is sent.
/// </summary>
public sealed class UserService
{
    private const string LoginPath = "/api/v1/tunnel/smartwan/user/login";
    private const string SignupPath = "/api/v1/user/signup";
    private const string RefreshTokenPath = "/api/v1/tunnel/smartwan/user/refresh_token";
    private const string UserDevicesPath = "/api/v1/tunnel/smartwan/user/devices";
    private const string UserPeersPath = "/api/v1/tunnel/smartwan/user/peers";
    private const string ClientNotesPath = "/api/v1/user/client/notes";
    private const string TeamNavLinksPath = "/api/v1/tunnel/team/nav-links";
    private const string AcquireNetworkPath = "/api/v1/tunnel/smartwan/network/acquire";
    private const string RenewNetworkPath = "/api/v1/tunnel/smartwan/network/renew";
    private const string NetworkPath = "/api/v2/tunnel/smartwan/network/";
    private const string SsoAuthorizePath = "/api/v1/sso/authorize";
    private const string SsoTokenPath = "/api/v1/sso/token"; 
    private readonly HttpClient _httpClient;
    private readonly ILogger<UserService> _logger;

    /// <summary>
    /// Static, so subscribers hear about changes made by any instance. It is raised with true after
    /// a login session is stored and with false after a clear. Handlers run synchronously inside
    /// the call that changed the session.
    /// </summary>
    public static event Action<bool>? SessionChanged;
    /// <summary>
    /// Raised only when a 401 on a session-bound call clears a session that held a non-blank token,
    /// so repeated 401s after the clear do not raise it again.
    /// </summary>
    public static event Action? SessionExpired;

    public UserService(HttpClient httpClient, ILogger<UserService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public Task<ApiResult<RegisterResult>> RegisterAsync(
        RegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        // The null check runs before the task is built, so a null request throws to the caller
        // instead of coming back as an error result.
        ArgumentNullException.ThrowIfNull(request);

        return ExecuteApiCallAsync(
            "注册",
            cancellationToken,
            async (ct) =>
            {
                // A new payload is built so the caller's request object keeps its plain password.
                // An empty or null password is sent as is rather than hashed.
                RegisterRequest payload = new()
                {
                    UserName = request.UserName,
                    Email = request.Email,
                    Password = string.IsNullOrEmpty(request.Password)
                        ? request.Password
                        : HashPasswordSha512(request.Password)
                };

                // A 401 here leaves any stored session untouched and yields the
                // account-or-password error message instead of the expired-session one.
                return await SendAndParseAsync(
                    "注册",
                    ct => _httpClient.PostAsJsonAsync(SignupPath, payload, ApiJsonContext.Default.RegisterRequest, ct),
                    ApiJsonContext.Default.ApiResultRegisterResult,
                    ct,
                    clearSessionOnUnauthorized: false);
            });
    }

    public bool IsLoggedIn()
    {
        // Needs a stored token with a non-blank string that has not expired. A token whose
        // ExpiredAt is zero or negative counts as never expiring.
        return TryGetCurrentToken(out var token) && token != null && IsTokenValid(token);
    }

    public Task<ApiResult<LoginResult>> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return ExecuteApiCallAsync(
            "登录",
            cancellationToken,
            async ct =>
            {
                // The same hashing rule as registration applies. The two-factor code is passed
                // through unchanged.
                LoginRequest loginPayload = new()
                {
                    UserName = request.UserName,
                    Password = string.IsNullOrEmpty(request.Password)
                        ? request.Password
                        : HashPasswordSha512(request.Password),
                    TwoFactorCode = request.TwoFactorCode
                };

                return await SendAndParseAsync(
                    "登录",
                    ct => _httpClient.PostAsJsonAsync(LoginPath, loginPayload, ApiJsonContext.Default.LoginRequest, ct),
                    ApiJsonContext.Default.ApiResultLoginResult,
                    ct,
                    clearSessionOnUnauthorized: false,
                    onSuccess: result =>
                    {
                        // Runs only when both the HTTP status and result.IsSuccess indicate
                        // success. SaveLoginSession silently ignores data that lacks a user or a
                        // non-blank token, so a successful reply can still leave the session
                        // unchanged.
                        SaveLoginSession(result.Data);
                        _logger.LogInformation("登录成功，用户 {Email}", result.Data?.User?.Email);
                    });
            });
    }

    public Task<ApiResult<TunnelToken>> RefreshTokenAsync(
        CancellationToken cancellationToken = default)
    {
        return ExecuteApiCallAsync(
            "刷新令牌",
            cancellationToken,
            async ct =>
            {
                // Sends a POST with no body and uses the default 401 handling, so an unauthorized
                // refresh clears the session and may raise SessionExpired.
                return await SendAndParseAsync(
                    "刷新令牌",
                    ct => _httpClient.PostAsync(
                        RefreshTokenPath,
                        content: null,
                        ct),
                    ApiJsonContext.Default.ApiResultTunnelToken,
                    ct,
                    onSuccess: result =>
                    {
                        // Only the token is replaced. The user and organization stay as stored,
                        // and SessionChanged is not raised.
                        SaveRefreshedToken(result.Data);
                        _logger.LogInformation("令牌刷新成功");
                    });
            });
    }

    public Task<ApiResult<TunnelNodeListResult>> GetTunnelNodeListAsync(
        CancellationToken cancellationToken = default)
    {
        return ExecuteApiCallAsync(
            "获取组网节点",
            cancellationToken,
            async ct =>
            {
                // Uses the default 401 handling, as do the other session-bound calls below: a 401
                // clears the stored session and may raise SessionExpired.
                return await SendAndParseAsync(
                    "获取组网节点",
                    ct => _httpClient.GetAsync("/api/v2/tunnel/smartwan/network/", ct),
                    ApiJsonContext.Default.ApiResultTunnelNodeListResult,
                    ct);
            });
    }
    public Task<ApiResult<TunnelNetwork>> AcquireNetworkAsync(
        CancellationToken cancellationToken = default)
    {
        return ExecuteApiCallAsync(
            "获取组网配置",
            cancellationToken,
            async ct =>
            {
                return await SendAndParseAsync(
                    "获取组网配置",
                    ct => _httpClient.GetAsync(AcquireNetworkPath, ct),
                    ApiJsonContext.Default.ApiResultTunnelNetwork,
                    ct);
            });
    }

    public Task<ApiResult<List<TunnelDevice>>> GetUserDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        return ExecuteApiCallAsync(
            "获取设备列表",
            cancellationToken,
            async ct =>
            {
                return await SendAndParseAsync(
                    "获取设备列表",
                    ct => _httpClient.GetAsync(UserDevicesPath, ct),
                    ApiJsonContext.Default.ApiResultListTunnelDevice,
                    ct);
            });
    }

    public Task<ApiResult<TunnelPeersResult>> GetUserPeersAsync(
        CancellationToken cancellationToken = default)
    {
        return ExecuteApiCallAsync(
            "获取组网成员",
            cancellationToken,
            async ct =>
            {
                return await SendAndParseAsync(
                    "获取组网成员",
                    ct => _httpClient.GetAsync(UserPeersPath, ct),
                    ApiJsonContext.Default.ApiResultTunnelPeersResult,
                    ct);
            });
    }

    public Task<ApiResult<List<string>>> GetClientNotesAsync(
        CancellationToken cancellationToken = default)
    {
        return ExecuteApiCallAsync(
            "获取客户端公告",
            cancellationToken,
            async ct =>
            {
                return await SendAndParseAsync(
                    "获取客户端公告",
                    ct => _httpClient.GetAsync(ClientNotesPath, ct),
                    ApiJsonContext.Default.ApiResultListString,
                    ct);
            });
    }

    public Task<ApiResult<TeamNavResult>> GetTeamNavAsync(
        CancellationToken cancellationToken = default)
    {
        return ExecuteApiCallAsync(
            "获取团队导航页",
            cancellationToken,
            async ct =>
            {
                return await SendAndParseAsync(
                    "获取团队导航页",
                    ct => _httpClient.GetAsync(TeamNavLinksPath, ct),
                    ApiJsonContext.Default.ApiResultTeamNavResult,
                    ct);
            });
    }

    public Task<ApiResult<List<TunnelDevice>>> DeleteUserDeviceAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // Validated before the task is built, so a blank id throws synchronously instead of
        // returning an error result.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);

        // Escaping keeps the id from breaking the query string; for example, "a b&c" becomes
        // "a%20b%26c".
        var requestPath = $"{UserDevicesPath}?did={Uri.EscapeDataString(deviceId)}";

        return ExecuteApiCallAsync(
            "解绑设备",
            cancellationToken,
            async ct =>
            {
                // The reply to the DELETE is parsed as a device list, the same shape
                // GetUserDevicesAsync returns.
                return await SendAndParseAsync(
                    "解绑设备",
                    ct => _httpClient.DeleteAsync(requestPath, ct),
                    ApiJsonContext.Default.ApiResultListTunnelDevice,
                    ct);
            });
    }

    public Task<ApiResult<TunnelRenewResult>> RenewNetworkAsync(
        TunnelRenewRequest request,
        CancellationToken cancellationToken = default)
    {
        // These checks read request's members, so request must be non-null. All three values must
        // be non-blank, because each goes into both the query string and the JSON body.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Ip);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.UniqueId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.OrgId);

        var requestPath = $"{RenewNetworkPath}?ip={Uri.EscapeDataString(request.Ip)}&uniq_id={Uri.EscapeDataString(request.UniqueId)}&org_id={Uri.EscapeDataString(request.OrgId)}";
        return ExecuteApiCallAsync(
            "续签网络",
            cancellationToken,
            async ct =>
            {
                return await SendAndParseAsync(
                    "续签网络",
                    ct => _httpClient.PostAsync(
                        requestPath,
                        content: new StringContent(
                            JsonSerializer.Serialize(request),
                            Encoding.UTF8,
                            "application/json"),
                        ct),
                    ApiJsonContext.Default.ApiResultTunnelRenewResult,
                    ct);
            });
    }

    // ====== SSO ======

    /// <summary>请求飞书 / 钉钉授权：返回员工需跳转访问的授权地址。</summary>
    public Task<ApiResult<SsoAuthorizeResult>> SsoAuthorizeAsync(
        SsoAuthorizeRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return ExecuteApiCallAsync(
            "获取飞书 / 钉钉授权地址",
            cancellationToken,
            async ct =>
            {
                // 401 here does not touch the stored session; it returns the credentials error
                // message.
                return await SendAndParseAsync(
                    "获取飞书 / 钉钉授权地址",
                    ct => _httpClient.PostAsJsonAsync(SsoAuthorizePath, request, ApiJsonContext.Default.SsoAuthorizeRequest, ct),
                    ApiJsonContext.Default.ApiResultSsoAuthorizeResult,
                    ct,
                    clearSessionOnUnauthorized: false);
            });
    }

    /// <summary>用授权码换取登录态：成功后写入会话（与密码登录一致）。</summary>
    public Task<ApiResult<LoginResult>> SsoTokenAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        // A blank code throws before any request is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);

        var payload = new SsoTokenRequest { Code = code };

        return ExecuteApiCallAsync(
            "飞书 / 钉钉登录",
            cancellationToken,
            async ct =>
            {
                // A 401 here does not clear an existing session, just as with password login.
                return await SendAndParseAsync(
                    "飞书 / 钉钉登录",
                    ct => _httpClient.PostAsJsonAsync(SsoTokenPath, payload, ApiJsonContext.Default.SsoTokenRequest, ct),
                    ApiJsonContext.Default.ApiResultLoginResult,
                    ct,
                    clearSessionOnUnauthorized: false,
                    onSuccess: result =>
                    {
                        SaveLoginSession(result.Data);
                        // Logs the username, whereas password login logs the email.
                        _logger.LogInformation("飞书 / 钉钉登录成功，员工 {UserName}", result.Data?.User?.Username);
                    });
            });
    }

    public Task LogoutAsync()
    {
        // Purely local: no request reaches the server. It clears the stored session, raises
        // SessionChanged(false) and completes synchronously.
        ClearLoginSession();
        _logger.LogInformation("用户已退出登录");
        return Task.CompletedTask;
    }

    #region 请求发送与响应处理辅助方法

    /// <summary>
    /// Turns timeouts, HttpRequestException and JsonException into results with Code -1 and a
    /// user-facing message. Any other exception type propagates to the caller.
    /// </summary>
    private async Task<ApiResult<T>> ExecuteApiCallAsync<T>(
        string operationName,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<ApiResult<T>>> action)
    {
        try
        {
            // Awaited inside the try so that exceptions thrown by the asynchronous work are caught
            // here and not only synchronous ones.
            return await action(cancellationToken);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, which means the HttpClient
            // timed out. A real caller cancellation skips this filter and propagates.
            _logger.LogWarning(ex, "{Operation}请求超时", operationName);
            return CreateErrorResult<T>($"{operationName}请求超时，请稍后重试。");
        }
        catch (HttpRequestException ex)
        {
            // The exception is logged in full, while the caller sees only a generic connection
            // message.
            _logger.LogError(ex, "{Operation}请求网络异常", operationName);
            return CreateErrorResult<T>("无法连接服务器，请检查网络后重试。");
        }
        catch (JsonException ex)
        {
            // Thrown by ReadFromJsonAsync for malformed or empty bodies.
            _logger.LogError(ex, "{Operation}响应 JSON 解析失败", operationName);
            return CreateErrorResult<T>("服务器响应格式错误。");
        }
    }

    private async Task<ApiResult<T>> SendAndParseAsync<T>(
        string operationName,
        Func<CancellationToken, Task<HttpResponseMessage>> sendRequest,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<ApiResult<T>> resultTypeInfo,
        CancellationToken cancellationToken,
        bool clearSessionOnUnauthorized = true,
        Action<ApiResult<T>>? onSuccess = null)
    {
        // The using disposes the response, and its content stream, when the method returns on any
        // path.
        using var response = await sendRequest(cancellationToken);

        // 处理 401 未授权
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Checked before reading the body, so a 401 never reaches the JSON parser regardless
            // of what it contains.
            return HandleUnauthorizedResponse<T>(operationName, clearSessionOnUnauthorized);
        }

        // 解析 JSON
        var result = await response.Content.ReadFromJsonAsync(resultTypeInfo, cancellationToken);

        // Null only when the body is the JSON literal null; malformed JSON throws JsonException
        // instead.
        if (result == null)
        {
            _logger.LogWarning(
                "{Operation}接口返回无法解析的响应，HTTP {StatusCode}",
                operationName,
                response.StatusCode);

            return CreateErrorResult<T>("服务器响应格式错误。");
        }

        // 记录日志或触发回调
        if (!response.IsSuccessStatusCode)
        {
            // Such a result goes back to the caller as is, so its IsSuccess decides how the caller
            // treats it.
            _logger.LogDebug(
                "{Operation}接口 HTTP {StatusCode}，业务码 {Code}，消息 {Message}",
                operationName,
                response.StatusCode,
                result.Code,
                result.Message);
        }
        else if (!result.IsSuccess)
        {
            _logger.LogDebug(
                "{Operation}失败，业务码 {Code}，消息 {Message}",
                operationName,
                result.Code,
                result.Message);
        }
        else
        {
            // The callback runs before the result is returned, so session state is already stored
            // when the caller's await completes.
            onSuccess?.Invoke(result);

            // Callbacks write their own success log, so this generic line appears only when there
            // is no callback.
            if (onSuccess == null)
            {
                _logger.LogDebug("{Operation}成功", operationName);
            }
        }

        return result;
    }

    private ApiResult<T> HandleUnauthorizedResponse<T>(
        string operationName,
        bool clearSession)
    {
        _logger.LogWarning("{Operation}返回 HTTP 401，未授权", operationName);

        if (clearSession)
        {
            // Read before the clear, because clearing nulls the token and hides whether a session
            // existed.
            var hadSession = !string.IsNullOrWhiteSpace(SettingsHelper.Current.CurrentToken?.Token);
            // Clearing happens even when no token was stored, so SessionChanged(false) is raised
            // on every session-bound 401.
            ClearLoginSession();

            if (hadSession)
            {
                SessionExpired?.Invoke();
            }

            return CreateErrorResult<T>("登录已失效，请重新登录。");
        }

        // Reached by register, login and the two SSO calls, all of which pass
        // clearSessionOnUnauthorized as false.
        return CreateErrorResult<T>("认证失败，请检查账号或密码。");
    }

    #endregion

    private static string HashPasswordSha512(string password)
    {
        // The UTF-8 bytes are hashed with SHA-512 and written as lowercase hex, so the result is
        // always 128 characters, whatever the input length.
        var hashBytes = System.Security.Cryptography.
            SHA512.HashData(Encoding.UTF8.GetBytes(password));
        return Convert.ToHexStringLower(hashBytes);
    }

    /// <summary>
    /// Treats an InvalidOperationException thrown while reading settings the same as having no
    /// token.
    /// </summary>
    private static bool TryGetCurrentToken(out TunnelToken? token)
    {
        try
        {
            token = SettingsHelper.Current.CurrentToken;
            return token != null;
        }
        catch (InvalidOperationException)
        {
            token = null;
            return false;
        }
    }

    private static bool IsTokenValid(TunnelToken token)
    {
        if (string.IsNullOrWhiteSpace(token.Token))
        {
            return false;
        }

        // A value of zero or less means no expiry is set.
        if (token.ExpiredAt <= 0)
        {
            return true;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // ExpiredAt is compared as Unix seconds; with now at 1000, a value of 1001 is valid while
        // 1000 is already expired.
        return token.ExpiredAt > now;
    }

    /// <summary>
    /// Incomplete data returns without touching the stored session, so a prior session survives a
    /// malformed login reply.
    /// </summary>
    private static void SaveLoginSession(LoginResult? loginResult)
    {
        if (loginResult?.User is null ||
            loginResult.Token is null ||
            string.IsNullOrWhiteSpace(loginResult.Token.Token))
        {
            return;
        }

        SettingsHelper.Current.CurrentUser = loginResult.User;
        SettingsHelper.Current.CurrentToken = loginResult.Token;
        // Organization is not checked and may be stored as null.
        SettingsHelper.Current.CurrentOrganization = loginResult.Organization;
        SessionChanged?.Invoke(true);
    }

    /// <summary>
    /// A null or blank token is ignored and the old token is kept.
    /// </summary>
    private static void SaveRefreshedToken(TunnelToken? token)
    {
        if (token is null || string.IsNullOrWhiteSpace(token.Token))
        {
            return;
        }

        SettingsHelper.Current.CurrentToken = token;
    }

    /// <summary>
    /// Nulls all three session fields and raises SessionChanged(false) even when nothing was
    /// stored.
    /// </summary>
    private static void ClearLoginSession()
    {
        SettingsHelper.Current.CurrentUser = null;
        SettingsHelper.Current.CurrentToken = null;
        SettingsHelper.Current.CurrentOrganization = null;
        SessionChanged?.Invoke(false);
    }

    /// <summary>
    /// Code -1 marks a failure produced on the client side. Data keeps its default value.
    /// </summary>
    private static ApiResult<T> CreateErrorResult<T>(string message)
    {
        return new ApiResult<T>
        {
            Code = -1,
            Message = message
        };
    }
}
