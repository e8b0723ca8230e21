/*
 * Sends a prompt to the chat completions endpoint in the model descriptor and turns the reply into
 * a ChatResult with text, token counts and timings. Both public methods build the request through
 * BuildHttpRequest and BuildRequestBody. The non-streaming path parses the whole body in
 * ParseNonStreamResponse. The streaming path reads SSE lines in ProcessStreamResponseAsync, and
 * ProcessStreamLine updates a per-call StreamStats for each line; BuildFinalResult then merges
 * that state with the collected text. Error statuses, error objects inside choices and unexpected
 * exceptions reach callers as DorrinorAIException, while malformed stream lines are logged and
 * skipped.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services.Clients;

/// <summary>
/// OpenRouter 客户端 - 统一多渠道网关
/// 基于 OpenAI Chat Completions 兼容格式
/// </summary>
/// <remarks>
/// 异常处理策略:
/// - API 错误: 转换为 DorrinorAIException 重新抛出
/// - 网络异常: 转换为 DorrinorAIException 重新抛出
/// - 解析错误: 记录日志后转换为 DorrinorAIException
/// 
/// 资源管理:
/// - 使用 using 语句确保 HttpRequestMessage 被释放
/// - 响应流式读取，避免内存压力
/// 
/// OpenRouter 特性:
/// - 支持嵌套推理配置 {"reasoning": {"effort": "high"}}
/// </remarks>
internal sealed class OpenRouterClient : ModelClientBase, IDisposable
{
    /// <summary>
    /// One HttpClient is created per instance, reused by every call and released only by Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    private bool _disposed;
    /// <summary>
    /// Set once as HttpClient.Timeout in the constructor, so it applies to every request this
    /// instance sends.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Sent as max_tokens in every request body; neither public method lets a caller change it.
    /// </summary>
    private const int DefaultMaxTokens = 8192; // 默认最大输出长度

    public OpenRouterClient(ModelDescriptor descriptor) : base(descriptor)
    {
        _httpClient = new HttpClient
        {
            Timeout = DefaultTimeout
        };
    }

    /// <summary>
    /// 同步聊天 - 使用 OpenRouter Chat Completions API
    /// </summary>
    public override async Task<ChatResult> ChatAsync(
        string prompt,
        string? systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        ThinkingLevel? thinkingLevel = null)
    {
        // Started before the request is built, so the measured times include serialization and the
        // whole network round trip.
        var sw = Stopwatch.StartNew();
        // Declared outside the try block so that the finally block can dispose it on every path,
        // including when an error status throws.
        HttpResponseMessage? response = null;

        try
        {
            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, stream: false, temperature, topP);
            
            response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            
            // On an error status the body is read and put into the exception message, so the
            // caller sees the provider's explanation along with the status code.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"OpenRouter API 请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                throw new DorrinorAIException($"OpenRouter API 返回错误: {response.StatusCode} - {errorContent}");
            }
            
            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Logger.Info($"OpenRouter 非流式响应接收完成，耗时: {sw.ElapsedMilliseconds}ms");
            
            return ParseNonStreamResponse(responseContent, sw, prompt.Length);
        }
        catch (DorrinorAIException)
        {
            // Exceptions that are already DorrinorAIException pass through unchanged, so the
            // general catch below does not wrap them a second time.
            throw;
        }
        catch (Exception ex)
        {
            // Covers transport failures, timeouts and non-JSON parse failures such as a missing
            // message property, which ParseNonStreamResponse does not catch itself.
            Logger.Error($"OpenRouter ChatAsync 调用失败: {ex.Message}", ex);
            throw new DorrinorAIException($"OpenRouter 调用失败: {ex.Message}", ex);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// 流式聊天 - 支持 SSE (Server-Sent Events) 流式响应
    /// </summary>
    public override async IAsyncEnumerable<ChatResult> ChatStreamAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        Action<StreamChunk? /* token */>? onTokenReceived,
        ThinkingLevel? thinkingLevel = null)
    {
        var sw = Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        // The result is kept in a local and yielded after the try block, because C# does not allow
        // yield return inside a try block that has a catch clause.
        ChatResult? finalResult = null;

        try
        {
            // Replaces the default stopwatch with this call's own, so the first-token latency is
            // measured from the start of the call.
            var stats = new StreamStats { StartTime = sw };
            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, stream: true, temperature, topP);

            // 发送请求 (HttpClient 已配置 10 分钟超时)
            response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"OpenRouter API 流式请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                throw new DorrinorAIException($"OpenRouter API 返回错误: {response.StatusCode} - {errorContent}");
            }

            // 处理 SSE 流式响应
            var (reasoningBuilder, answerBuilder) = await ProcessStreamResponseAsync(
                response, stats, onTokenReceived, cancellationToken).ConfigureAwait(false);

            // 构建最终结果
            finalResult = BuildFinalResult(sw, stats,
                reasoningBuilder.ToString(), answerBuilder.ToString(), prompt.Length);

            // Runs only when the stream finishes without an exception.
            Console.WriteLine();
            Logger.Info($"OpenRouter 流式响应完成，总耗时: {sw.ElapsedMilliseconds}ms");
        }
        catch (DorrinorAIException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"OpenRouter ChatStreamAsync 调用失败: {ex.Message}", ex);
            throw new DorrinorAIException($"OpenRouter 流式调用失败: {ex.Message}", ex);
        }
        finally
        {
            response?.Dispose();
        }

        // The enumerable yields at most one item, after the whole stream has been read;
        // incremental text reaches callers only through onTokenReceived.
        if (finalResult != null)
        {
            yield return finalResult;
        }
    }

    /// <summary>
    /// 构建 HTTP 请求
    /// </summary>
    private HttpRequestMessage BuildHttpRequest(
        string prompt,
        string? systemPrompt,
        bool useReasoningMode,
        bool stream,
        double temperature,
        double topP)
    {
        var requestBody = BuildRequestBody(prompt, systemPrompt, useReasoningMode, stream, temperature, topP);
        var jsonContent = JsonSerializer.Serialize(requestBody);

        Logger.Info($"OpenRouter 请求: {Descriptor.Name}, 推理模式: {useReasoningMode}, 流式: {stream}");

        // The descriptor URL is used as is, so it must be the full chat completions endpoint.
        var request = new HttpRequestMessage(HttpMethod.Post, Descriptor.Url)
        {
            Content = new StringContent(jsonContent, Encoding.UTF8, "application/json")
        };

        // Each optional header is added only when its descriptor value is non-empty; a missing API
        // key sends the request unauthenticated.
        if (!string.IsNullOrEmpty(Descriptor.ApiKey))
        {
            request.Headers.Add("Authorization", $"Bearer {Descriptor.ApiKey}");
        }

        if (!string.IsNullOrEmpty(Descriptor.SiteUrl))
        {
            request.Headers.Add("HTTP-Referer", Descriptor.SiteUrl);
        }

        if (!string.IsNullOrEmpty(Descriptor.SiteTitle))
        {
            request.Headers.Add("X-Title", Descriptor.SiteTitle);
        }

        return request;
    }

    /// <summary>
    /// 构建请求体
    /// </summary>
    private object BuildRequestBody(string prompt, string? systemPrompt, bool useReasoningMode, bool stream, double temperature, double topP)
    {
        var messages = new List<object>();
        
        // 构建系统提示词
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            // When present, the system message is always first in the list; a null or empty system
            // prompt adds nothing.
            messages.Add(new { role = "system", content = systemPrompt });
        }
        
        // 若 prompt 以 __MULTIMODAL__ 前缀开头，序列化为多模态数组
        if (prompt.StartsWith("__MULTIMODAL__"))
        {
            // The text after the marker must be a JSON array. For example,
            // "__MULTIMODAL__[{\"type\":\"text\",\"text\":\"hi\"}]" sends a one-element content
            // array. Invalid JSON throws here, and the public method's general catch wraps it.
            var json = prompt.Substring("__MULTIMODAL__".Length);
            var blocks = JsonSerializer.Deserialize<List<JsonElement>>(json)!;
            messages.Add(new { role = "user", content = blocks });
        }
        else
        {
            // 普通文本消息
            messages.Add(new { role = "user", content = prompt });
        }

        // A dictionary is used so that reasoning and stream_options can be added conditionally.
        // The lowercase property names of the anonymous objects are serialized exactly as the wire
        // names.
        var requestObj = new Dictionary<string, object>
        {
            ["model"] = Descriptor.Name,
            ["messages"] = messages,
            ["stream"] = stream,
            ["temperature"] = temperature,
            ["top_p"] = topP,
            ["max_tokens"] = DefaultMaxTokens,
            // OpenRouter 特有：指定模型路由偏好
            // throughput: 优先高吞吐量模型（降级容忍）
            // latency: 优先低延迟模型
            // price: 优先低价格模型
            ["provider"] = new { sort = "throughput" }
        };

        // OpenRouter 标准推理配置
        if (useReasoningMode)
        {
            // 标准格式：{"reasoning": {"effort": "high"}}
            requestObj["reasoning"] = new { effort = "high" };
        }

        // 流式输出时请求返回 usage 统计
        if (stream)
        {
            // Asks the server to send usage counts in the stream; ProcessStreamLine reads them
            // only from chunks that also have a non-empty choices array with a delta.
            requestObj["stream_options"] = new { include_usage = true };
        }

        return requestObj;
    }

    /// <summary>
    /// 解析非流式响应
    /// </summary>
    private ChatResult ParseNonStreamResponse(string responseContent, Stopwatch sw, int promptLength)
    {
        try
        {
            var responseObj = JsonSerializer.Deserialize<JsonElement>(responseContent);
            
            // Only the first choice is read; an absent or empty choices array is treated as a
            // malformed response.
            if (!responseObj.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            {
                throw new DorrinorAIException("OpenRouter 响应格式错误: 缺少 choices 字段");
            }
            
            var choice = choices[0];
            
            if (choice.TryGetProperty("error", out var error))
            {
                // Some responses report failure as an error object inside the choice instead of an
                // HTTP error status, so it is checked before reading message.
                var errorCode = error.TryGetProperty("code", out var code) ? code.GetInt32() : 0;
                var errorMessage = error.TryGetProperty("message", out var msg) ? msg.GetString() : "未知错误";
                var errorMetadata = error.TryGetProperty("metadata", out var meta) ? meta.ToString() : string.Empty;
                
                Logger.Error($"OpenRouter 返回错误: Code={errorCode}, Message={errorMessage}, Metadata={errorMetadata}");
                throw new DorrinorAIException($"OpenRouter API 错误 [{errorCode}]: {errorMessage}");
            }

            var finishReason = choice.TryGetProperty("finish_reason", out var fr) ? fr.GetString() : null;
            // GetProperty throws KeyNotFoundException when message is absent; that is not a
            // JsonException, so ChatAsync's general catch wraps it instead of the catch below.
            var message = choice.GetProperty("message");

            // A null content value becomes an empty string, so the length arithmetic below never
            // sees null.
            var answer = message.GetProperty("content").GetString() ?? string.Empty;
            var reasoning = message.TryGetProperty("reasoning", out var reasoningProp) 
                ? reasoningProp.GetString() ?? string.Empty 
                : string.Empty;

            // 从 usage 字段提取精确的 token 计数
            var inputTokens = 0;
            var outputTokens = 0;
            if (responseObj.TryGetProperty("usage", out var usage))
            {
                if (usage.TryGetProperty("prompt_tokens", out var pt))
                    inputTokens = pt.GetInt32();
                if (usage.TryGetProperty("completion_tokens", out var ct))
                    outputTokens = ct.GetInt32();
            }

            // Without usage data the counts fall back to character lengths. Example: a 120-char
            // prompt, 40 chars of reasoning and 60 of answer give 120 input and 100 output, and
            // the speed is 0 because the raw outputTokens stays 0. With completion_tokens 200 over
            // 4000 ms the speed is 50. FirstTokenLatency here equals the total elapsed time.
            return new ChatResult
            {
                InputTokens = inputTokens > 0 ? inputTokens : promptLength,
                OutputTokens = outputTokens > 0 ? outputTokens : (reasoning.Length + answer.Length),
                ReasoningTokens = reasoning.Length,
                AnswerTokens = answer.Length,
                FirstTokenLatency = (int)sw.ElapsedMilliseconds,
                TotalDuration = sw.Elapsed,
                TokensPerSecond = sw.ElapsedMilliseconds > 0 && outputTokens > 0 ? outputTokens / (sw.ElapsedMilliseconds / 1000.0) : 0,
                Reasoning = reasoning,
                Answer = answer,
                FinishReason = finishReason
            };
        }
        catch (JsonException jsonEx)
        {
            Logger.Error($"OpenRouter 响应解析失败: {jsonEx.Message}");
            throw new DorrinorAIException($"OpenRouter 响应解析失败: {jsonEx.Message}", jsonEx);
        }
    }

    /// <summary>
    /// 处理流式响应
    /// </summary>
    private async Task<(string reasoning, string answer)> ProcessStreamResponseAsync(
        HttpResponseMessage response,
        StreamStats stats,
        Action<StreamChunk?>? onTokenReceived,
        CancellationToken cancellationToken)
    {
        // The response stream and the reader are disposed when this method returns; the caller
        // still disposes the response itself.
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // UTF-8 with no byte-order-mark detection, a 1024-character buffer, and the stream closed
        // together with the reader.
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, false);
        
        var reasoningBuilder = new StringBuilder();
        var answerBuilder = new StringBuilder();

        string? line;
        // Cancellation is checked before each read, which ends the loop and keeps the partial
        // text. A cancellation during ReadLineAsync instead throws OperationCanceledException,
        // which the caller wraps. The loop otherwise ends at end of stream.
        while (!cancellationToken.IsCancellationRequested &&
               (line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
        {
            // Blank lines separate SSE events and carry no data.
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Null means the line yielded no text: a non-data line, the [DONE] marker, a chunk
            // without a delta or text, or malformed JSON.
            var chunk = ProcessStreamLine(line, stats);
            if (chunk == null) continue;

            // The callback runs synchronously before the text is appended; an exception it throws
            // ends the stream and gets wrapped by ChatStreamAsync.
            onTokenReceived?.Invoke(chunk);
            
            // 根据类型分别记录到不同的构建器
            if (chunk.Type == ChunkType.Reasoning)
            {
                reasoningBuilder.Append(chunk.Content);
            }
            else if (chunk.Type == ChunkType.Answer)
            {
                answerBuilder.Append(chunk.Content);
            }
        }

        return (reasoningBuilder.ToString(), answerBuilder.ToString());
    }

    /// <summary>
    /// 处理流式响应中的单行数据
    /// </summary>
    private StreamChunk? ProcessStreamLine(string line, StreamStats stats)
    {
        // Only lines with the exact "data: " prefix, including the space, are parsed; SSE comment
        // lines that start with ':' and other fields are ignored.
        if (!line.StartsWith("data: ")) return null;

        var jsonStr = line.Substring(6).Trim();
        // [DONE] yields nothing, and the loop keeps reading until the server closes the stream.
        if (jsonStr == "[DONE]") return null;

        try
        {
            var streamObj = JsonSerializer.Deserialize<JsonElement>(jsonStr);
            
            if (!streamObj.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
                return null;

            var choice = choices[0];
            
            // An error object in a streamed choice aborts the whole stream. Unlike JSON parse
            // failures, it propagates instead of being skipped.
            if (choice.TryGetProperty("error", out var error))
            {
                var errorCode = error.TryGetProperty("code", out var code) ? code.GetInt32() : 0;
                var errorMessage = error.TryGetProperty("message", out var msg) ? msg.GetString() : "未知错误";
                var errorMetadata = error.TryGetProperty("metadata", out var meta) ? meta.ToString() : string.Empty;
                
                Logger.Error($"OpenRouter 流式响应错误: Code={errorCode}, Message={errorMessage}, Metadata={errorMetadata}");
                throw new DorrinorAIException($"OpenRouter API 错误 [{errorCode}]: {errorMessage}");
            }

            // Only a non-empty string is stored, so the null finish_reason in most chunks never
            // erases an earlier value; the last non-empty reason wins.
            if (choice.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String)
            {
                var finishReason = fr.GetString();
                if (!string.IsNullOrEmpty(finishReason))
                {
                    stats.FinishReason = finishReason;
                }
            }

            if (!choice.TryGetProperty("delta", out var delta)) return null;

            if (!stats.FirstTokenReceived)
            {
                // The latency is recorded at the first chunk that has any delta, even one whose
                // delta holds no text.
                stats.FirstTokenLatency = (int)stats.StartTime.ElapsedMilliseconds;
                stats.FirstTokenReceived = true;
            }

            // 从 usage 字段提取 token 统计（最终 chunk 会包含 usage）
            bool hasExactOutputTokens = false;
            // When this chunk carries completion_tokens, its own text is not added on top, so the
            // exact count is not inflated by this chunk. Example: 30 chars counted so far, then
            // usage reports 25, so OutputTokens becomes 25.
            if (streamObj.TryGetProperty("usage", out var usageInChunk))
            {
                if (usageInChunk.TryGetProperty("prompt_tokens", out var pt))
                    stats.InputTokens = pt.GetInt32();
                if (usageInChunk.TryGetProperty("completion_tokens", out var ct))
                {
                    stats.OutputTokens = ct.GetInt32();
                    hasExactOutputTokens = true;
                }
            }

            // 1. 处理推理过程 (Reasoning)
            if (delta.TryGetProperty("reasoning", out var reasoningContent))
            {
                var content = reasoningContent.GetString();
                if (!string.IsNullOrEmpty(content))
                {
                    stats.ReasoningTokens += content.Length;
                    if (!hasExactOutputTokens) stats.OutputTokens += content.Length;
                    // Returning here gives reasoning precedence: when one delta has non-empty
                    // reasoning, its content field is not read.
                    return new StreamChunk(content, ChunkType.Reasoning);
                }
            }

            // 2. 处理最终回答 (Answer)
            if (delta.TryGetProperty("content", out var answerContent))
            {
                var content = answerContent.GetString();
                if (!string.IsNullOrEmpty(content))
                {
                    // Answer and reasoning counts are character counts, not model tokens.
                    stats.AnswerTokens += content.Length;
                    if (!hasExactOutputTokens) stats.OutputTokens += content.Length;
                    return new StreamChunk(content, ChunkType.Answer);
                }
            }

            // 3. 跳过其他不常见的字段或空响应
            return null;
        }
        catch (JsonException jsonEx)
        {
            // A malformed line is logged and dropped, so one bad event does not end the stream.
            Logger.Error($"OpenRouter 流式数据解析失败: {jsonEx.Message}");
            return null;
        }
    }

    /// <summary>
    /// 构建最终结果
    /// </summary>
    private ChatResult BuildFinalResult(Stopwatch sw, StreamStats stats, string reasoning, string answer, int promptLength)
    {
        // Stopping the stopwatch fixes TotalDuration and the elapsed time used for the speed
        // below.
        sw.Stop();

        // The fallbacks match the non-streaming path. Example: stats.OutputTokens 300 over 6000 ms
        // gives 50 tokens per second, while an OutputTokens of 0 gives a speed of 0 and the
        // combined text length as output.
        return new ChatResult
        {
            InputTokens = stats.InputTokens > 0 ? stats.InputTokens : promptLength,
            OutputTokens = stats.OutputTokens > 0 ? stats.OutputTokens : (reasoning.Length + answer.Length),
            ReasoningTokens = stats.ReasoningTokens,
            AnswerTokens = stats.AnswerTokens,
            FirstTokenLatency = stats.FirstTokenLatency,
            TotalDuration = sw.Elapsed,
            TokensPerSecond = sw.ElapsedMilliseconds > 0 && stats.OutputTokens > 0
                ? stats.OutputTokens / (sw.ElapsedMilliseconds / 1000.0)
                : 0,
            Reasoning = reasoning,
            Answer = answer,
            FinishReason = stats.FinishReason
        };
    }

    public void Dispose()
    {
        // The flag makes repeated calls harmless; only the first call disposes the shared
        // HttpClient.
        if (_disposed) return;
        _httpClient?.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// 流式响应统计
    /// </summary>
    private class StreamStats
    {
        /// <summary>
        /// 是否已接收首个 token
        /// </summary>
        public bool FirstTokenReceived { get; set; }

        /// <summary>
        /// 首个 token 延迟（毫秒）
        /// </summary>
        public int FirstTokenLatency { get; set; }

        /// <summary>
        /// 输入 token 数
        /// </summary>
        public int InputTokens { get; set; }

        /// <summary>
        /// 输出 token 总数
        /// </summary>
        public int OutputTokens { get; set; }

        /// <summary>
        /// 推理过程 token 数
        /// </summary>
        public int ReasoningTokens { get; set; }

        /// <summary>
        /// 最终回答 token 数
        /// </summary>
        public int AnswerTokens { get; set; }

        /// <summary>
        /// 响应起始时间
        /// </summary>
        public Stopwatch StartTime { get; set; } = Stopwatch.StartNew();

        /// <summary>
        /// 停止原因
        /// </summary>
        public string? FinishReason { get; set; }
    }
}
