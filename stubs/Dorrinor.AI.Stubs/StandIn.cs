// 替身服务（stand-in）：代替 Dorrinor.AI 所调用的外部服务——Ollama、OpenRouter、阿里云 DashScope（兼容模式聊天与
// 实时语音 WebSocket）、火山引擎方舟、任意 OpenAI 兼容端点、阶跃星辰语音转写、Google Vertex AI（含 OAuth2 令牌端点）
// 以及 Codex 代理。只监听 127.0.0.1，按各服务真实的线路格式应答，答案由请求内容计算得出。
// 错误注入：模型名或 Bearer 密钥为 "error-NNN" 时，该请求以 HTTP 状态码 NNN 应答。
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Dorrinor.AI.Stubs;

/// <summary>
/// 替身服务入口：构建并启动在 127.0.0.1 上监听的应用
/// </summary>
public static class StandIn
{
    /// <summary>
    /// 在给定地址（如 http://127.0.0.1:0 表示任意空闲端口）启动替身服务
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(DispatchAsync);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// 按路径分派到各服务的替身实现
    /// </summary>
    private static async Task DispatchAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? string.Empty;

        if (path == "/api-ws/v1/realtime" && context.WebSockets.IsWebSocketRequest)
        {
            await RealtimeAsr.HandleAsync(context);
            return;
        }

        if (!HttpMethods.IsPost(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        if (TryGetErrorStatus(BearerKey(context), out var keyStatus))
        {
            await WriteErrorAsync(context, keyStatus, $"stand-in error {keyStatus} (api key)");
        }
        else if (path == "/v1/audio/transcriptions")
        {
            await Transcription.HandleAsync(context);
        }
        else if (path == "/token")
        {
            await Vertex.HandleTokenAsync(context);
        }
        else if (path.StartsWith("/v1/projects/", StringComparison.Ordinal))
        {
            await Vertex.HandleGenerateAsync(context, path);
        }
        else if (path.StartsWith("/api/codex/", StringComparison.Ordinal))
        {
            await Codex.HandleAsync(context, path.Substring("/api/codex/".Length));
        }
        else if (path.EndsWith("/chat/completions", StringComparison.Ordinal))
        {
            await ChatCompletions.HandleAsync(context, path);
        }
        else
        {
            await WriteErrorAsync(context, StatusCodes.Status404NotFound, $"no such path: {path}");
        }
    }

    internal static string? BearerKey(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
    }

    /// <summary>
    /// "error-NNN" 形式的模型名或密钥要求替身以状态码 NNN 应答
    /// </summary>
    internal static bool TryGetErrorStatus(string? value, out int status)
    {
        status = 0;
        return value != null && value.StartsWith("error-", StringComparison.Ordinal)
            && int.TryParse(value.AsSpan(6), out status) && status is >= 400 and < 600;
    }

    internal static async Task WriteErrorAsync(HttpContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(new JsonObject
        {
            ["error"] = new JsonObject { ["message"] = message, ["code"] = status.ToString(), ["type"] = "invalid_request_error" }
        });
    }

    internal static async Task<JsonNode?> ReadJsonAsync(HttpContext context)
    {
        try
        {
            return await JsonNode.ParseAsync(context.Request.Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 由文本估算 token 数：UTF-8 字节数的四分之一（向上取整）
    /// </summary>
    internal static int CountTokens(string text) => (Encoding.UTF8.GetByteCount(text) + 3) / 4;

    /// <summary>
    /// 把文本切成若干小段，模拟逐 token 的流式输出
    /// </summary>
    internal static IEnumerable<string> Pieces(string text, int size = 6)
    {
        for (var i = 0; i < text.Length; i += size)
        {
            yield return text.Substring(i, Math.Min(size, text.Length - i));
        }
    }

    /// <summary>
    /// 描述 data URL 形式的内联数据：MIME 类型与解码后的字节数
    /// </summary>
    internal static string DescribeInlineData(string mimeType, string base64)
    {
        var size = Convert.FromBase64String(base64).Length;
        return $"[{mimeType} 图片, {size} 字节]";
    }

    internal static async Task WriteSseAsync(HttpContext context, string data)
    {
        await context.Response.WriteAsync($"data: {data}\n\n");
        await context.Response.Body.FlushAsync();
    }
}
