/*
 * Sends prompts to a remote server's Codex proxy and returns the text it produces. AskAsync and
 * AskTextAsync both go through PostForResultAsync, which posts a JSON CodexApiRequest to
 * /api/codex/{endpoint} and reads the "result" field of the JSON reply. AskStreamAsync posts to
 * ask-stream and yields the response body line by line as it arrives. All calls share one static
 * HttpClient and the settable ApiUrl, so changing ApiUrl affects every later call. A non-success
 * status code becomes a DorrinorAIException that carries the status number and the response body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;

namespace Dorrinor.AI;

/// <summary>
/// Codex API 调用类（OpenAI Codex）
/// 通过 HTTP 调用 Dorrinor.AI 服务器的 Codex 代理端点
/// </summary>
public static class CodexAI
{
    /// <summary>
    /// One instance serves every call in the class, so its settings apply to all requests.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    /// <summary>服务器地址</summary>
    internal static string ApiUrl { get; set; } = "http://203.0.113.10:5080";

    /// <summary>
    /// 执行 AI 分析任务
    /// </summary>
    /// <param name="prompt">提示词</param>
    /// <param name="workingDir">工作目录（可选）</param>
    /// <param name="model">模型 ID（可选，默认 gpt-5.4）</param>
    /// <param name="reasoningEffort">推理级别（可选，默认 medium）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>AI 输出结果</returns>
    public static async Task<string> AskAsync(
        string prompt,
        string? workingDir = null,
        string model = "gpt-5.4",
        string reasoningEffort = "medium",
        CancellationToken cancellationToken = default)
    {
        // This is the only caller that passes workingDir; a null value is left out of the JSON
        // body because of the JsonIgnore condition on the record.
        return await PostForResultAsync("ask", prompt, model, reasoningEffort, cancellationToken, workingDir);
    }

    /// <summary>
    /// 执行 AI 文本任务（使用文本输出模式）
    /// </summary>
    /// <param name="prompt">提示词</param>
    /// <param name="model">模型 ID（可选，默认 gpt-5.4）</param>
    /// <param name="reasoningEffort">推理级别（可选，默认 medium）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>AI 输出结果</returns>
    public static async Task<string> AskTextAsync(
        string prompt,
        string model = "gpt-5.4",
        string reasoningEffort = "medium",
        CancellationToken cancellationToken = default)
    {
        // Same flow as AskAsync but against the ask-text endpoint and with no working directory,
        // so the body never contains workingDir.
        return await PostForResultAsync("ask-text", prompt, model, reasoningEffort, cancellationToken);
    }

    /// <summary>
    /// 执行 AI 流式任务
    /// </summary>
    /// <param name="prompt">提示词</param>
    /// <param name="model">模型 ID（可选，默认 gpt-5.4）</param>
    /// <param name="reasoningEffort">推理级别（可选，默认 medium）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>AI 输出的每一行</returns>
    public static async IAsyncEnumerable<string> AskStreamAsync(
        string prompt,
        string model = "gpt-5.4",
        string reasoningEffort = "medium",
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Async iterator bodies run only when enumeration starts, so this check throws on the
        // first MoveNextAsync, not when AskStreamAsync is called.
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("提示词不能为空", nameof(prompt));

        var request = new CodexApiRequest(prompt, model, reasoningEffort);
        var endpoint = $"{ApiUrl.TrimEnd('/')}/api/codex/ask-stream";

        var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(request)
        };

        // ResponseHeadersRead returns once the headers arrive, so lines can be yielded while the
        // server is still writing the body.
        using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // Unlike PostForResultAsync, failures here are not logged, and transport exceptions
        // propagate without being wrapped.
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new DorrinorAIException($"Codex API 返回错误 ({(int)response.StatusCode}): {errorContent}");
        }

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);

        // Cancellation seen at this check ends the sequence quietly; cancellation during
        // ReadLineAsync throws OperationCanceledException instead.
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            // Null marks the end of the stream; empty and whitespace-only lines are dropped, so
            // callers never receive them.
            if (line == null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;

            yield return line;
        }
    }

    private static async Task<string> PostForResultAsync(
        string endpoint,
        string prompt,
        string model,
        string reasoningEffort,
        CancellationToken cancellationToken,
        string? workingDir = null)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("提示词不能为空", nameof(prompt));

        try
        {
            Logger.Info($"开始 Codex 分析任务: 模型={model}, 推理级别={reasoningEffort}");

            var request = new CodexApiRequest(prompt, model, reasoningEffort, workingDir);
            var apiUrl = $"{ApiUrl.TrimEnd('/')}/api/codex/{endpoint}";

            using var response = await HttpClient.PostAsJsonAsync(apiUrl, request, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                throw new DorrinorAIException($"Codex API 返回错误 ({(int)response.StatusCode}): {errorContent}");
            }

            var result = await response.Content.ReadFromJsonAsync<CodexApiResponse>(cancellationToken).ConfigureAwait(false);
            // A JSON null body or a missing "result" field gives an empty string, never null.
            var output = result?.Result ?? string.Empty;

            Logger.Info($"Codex 分析任务完成: 输出长度={output.Length}");
            return output;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged, so it is neither logged as a failure nor
            // wrapped.
            throw;
        }
        catch (DorrinorAIException)
        {
            // Status-code errors thrown above pass through as they are, so they are not wrapped a
            // second time.
            throw;
        }
        catch (Exception ex)
        {
            // Network and JSON parsing failures land here; the original exception is kept as the
            // inner exception.
            Logger.Error("Codex 分析任务失败", ex);
            throw new DorrinorAIException($"Codex API 调用失败: {ex.Message}", ex);
        }
    }

    // ---------- 请求/响应类型 ----------

    private record CodexApiRequest(
        [property: JsonPropertyName("prompt")] string Prompt,
        [property: JsonPropertyName("model")] string Model,
        [property: JsonPropertyName("reasoningEffort")] string ReasoningEffort,
        [property: JsonPropertyName("workingDir"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WorkingDir = null);

    /// <summary>
    /// Only the "result" property is read; other fields in the reply are ignored.
    /// </summary>
    private class CodexApiResponse
    {
        [JsonPropertyName("result")] public string? Result { get; set; }
    }
}
