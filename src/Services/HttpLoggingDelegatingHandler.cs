/*
 * Logs each outgoing request and its response with method, path, status, elapsed time and a masked
 * copy of the body. It reads the request content before sending, and buffers the response so
 * callers can still read it. Bodies are parsed as JSON with sensitive fields replaced recursively;
 * non-JSON bodies are masked per form field. The result is truncated for the log.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services;

/// <summary>
/// 记录所有出站 HTTP 请求与响应（请求头除外）。
/// </summary>
public sealed class HttpLoggingDelegatingHandler : DelegatingHandler
{
    /// <summary>
    /// 日志中需脱敏的字段名（不区分大小写）。
    /// </summary>
    internal static readonly HashSet<string> SensitiveKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "token",
        "refresh_token",
        "access_token",
        "password",
        "pass_code",
        "cipher",
        "access_key",
        "secret",
        "uniq",
        "uniq_id",
        "identity",
        "totp_url",
        "code_verifier",
    };

    /// <summary>
    /// 日志正文上限；过长截断，避免单条日志过大。
    /// </summary>
    private const int MaxBodyLength = 4000;

    private ILogger<HttpLoggingDelegatingHandler> _logger = null!;

    public HttpLoggingDelegatingHandler(ILogger<HttpLoggingDelegatingHandler> logger)
    {
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var path = request.RequestUri?.PathAndQuery ?? string.Empty;
        var requestBody = request.Content is null
            ? null
            : await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("HTTP → {Method} {Path} {Body}",
            request.Method, path, FormatBody(requestBody));

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage response;
        // The catch filter lets a cancellation requested through this call's token propagate
        // without a log entry; every other failure, including cancellation exceptions while the
        // token is untouched, is logged and rethrown.
        try
        {
            response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("HTTP ✗ {Method} {Path} {ElapsedMs}ms：{Error}",
                request.Method, path, stopwatch.ElapsedMilliseconds, e.Message);
            throw;
        }

        // 响应正文随原消息保留，下游照常反序列化。
        await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("HTTP ← {Method} {Path} {StatusCode} {ElapsedMs}ms {Body}",
            request.Method, path, (int)response.StatusCode, stopwatch.ElapsedMilliseconds,
            FormatBody(responseBody));

        return response;
    }

    /// <summary>
    /// 为日志复制一份脱敏后的请求/响应正文；原消息仍发送原文。表单正文（a=1&amp;b=2）按字段脱敏，其他非 JSON 正文保留原样。
    /// </summary>
    private static string FormatBody(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return "(空)";
        }

        string masked;
        try
        {
            // Parsing the text "null" yields a null node, so Mask does nothing and the original
            // body is kept.
            var node = JsonNode.Parse(body);
            Mask(node);
            masked = node?.ToJsonString() ?? body;
        }
        catch (JsonException)
        {
            // 表单正文按字段脱敏；其他非 JSON 正文没有 key=value 对，保留原文
            masked = string.Join('&', body.Split('&').Select(pair =>
                pair.Split('=', 2) is [var key, _] && SensitiveKeys.Contains(Uri.UnescapeDataString(key)) ? $"{key}=***" : pair));
        }

        // Example: a 5000-character masked body logs its first 4000 characters plus a note giving
        // the total of 5000.
        return masked.Length > MaxBodyLength
            ? $"{masked[..MaxBodyLength]}…（共 {masked.Length} 字符）"
            : masked;
    }

    /// <summary>
    /// 递归把敏感字段的值替换为占位符，仅作用于日志副本。
    /// </summary>
    private static void Mask(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied into a list first because assigning obj[key] during enumeration
                // would change the object mid-iteration.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    // Only scalar sensitive values are replaced. A sensitive key holding an object
                    // or array is recursed into instead, and a JSON null is left as is. For
                    // example, {"token":{"value":"x"}} keeps its structure, and nothing inside it
                    // is masked because "value" is not a sensitive key.
                    if (SensitiveKeys.Contains(key)
                        && obj[key] is not (JsonObject or JsonArray or null))
                    {
                        obj[key] = "***";
                        continue;
                    }

                    Mask(obj[key]);
                }

                break;
            case JsonArray arr:
                foreach (var item in arr)
                {
                    Mask(item);
                }

                break;
        }
    }
}
