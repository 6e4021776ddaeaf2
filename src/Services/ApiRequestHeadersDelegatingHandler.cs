/*
 * Adds device id, device name, platform, app key and executing-assembly version headers to each
 * request passing through this handler, then hands the request to the next handler.
 */
using System.Net.Http;
using System.Reflection;
using DrasaVex.Helpers;

namespace DrasaVex.Services;

/// <summary>
/// 为 API 请求补齐统一的设备与平台请求头。
/// </summary>
public sealed class ApiRequestHeadersDelegatingHandler : DelegatingHandler
{
    private const string PlatformHeaderValue = "windows";
    private const string AppKeyHeaderValue = "YOUR_APP_KEY";

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        request.Headers.TryAddWithoutValidation("X-DID", DeviceInfo.DeviceId);
        request.Headers.TryAddWithoutValidation("X-NAME", DeviceInfo.DeviceName);
        request.Headers.TryAddWithoutValidation("X-PLATFORM", PlatformHeaderValue);
        request.Headers.TryAddWithoutValidation("X-APP-KEY", AppKeyHeaderValue);

        // When the assembly reports no version, an empty X-VERSION header is still sent rather
        // than being left out.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
        request.Headers.TryAddWithoutValidation("X-VERSION", version);

        return base.SendAsync(request, cancellationToken);
    }
}
