/*
 * Sends chat requests for one model descriptor to an HTTP chat-completions endpoint and turns the
 * replies into ChatResult values. Both public calls build the same JSON body through
 * BuildHttpRequest and BuildRequestBody and send it with the one shared HttpClient. Both turn
 * non-success statuses and other failures into DorrinorAIException. ChatAsync reads the whole body
 * and hands it to ParseNonStreamResponse. ChatStreamAsync reads server-sent lines through
 * ProcessStreamResponseAsync and ProcessStreamLine, which fill a per-call StreamStats object that
 * BuildFinalResult turns into the single result it yields. Token counts come from the reply's
 * usage block when it reports them, and otherwise fall back to character lengths.
 */
using System.Diagnostics;
using System.Net.Http;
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
/// 阿里云通义千问 API 客户端（基于 OpenAI 兼容 API）
/// </summary>
internal sealed class AliyunClient : ModelClientBase, IDisposable
{
    #region Fields

    /// <summary>
    /// Created once in the constructor and reused for every request. Dispose releases it, and a
    /// later call would fail with ObjectDisposedException from HttpClient.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Lets Dispose return early on a second call.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Set on the HttpClient as the limit for each whole request, replacing HttpClient's default of
    /// 100 seconds.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);

    /// <summary>阿里云支持的默认最大输出 Token 数</summary>
    private const int DefaultMaxTokens = 8192;

    /// <summary>需要强制启用 Thinking 模式的模型（不接受 enable_thinking 参数）</summary>
    private static readonly HashSet<string> ThinkingModels = new(StringComparer.OrdinalIgnoreCase)
    {
        "qwen3-30b-a3b-thinking-2507",
        "qwen3-235b-a22b-thinking-2507",
        "qwq-plus-latest",
        "deepseek-r1"
    };

    #endregion

    #region Constructor

    /// <summary>
    /// The descriptor is handed to the base class and supplies the model Name, the endpoint Url and
    /// the optional ApiKey that BuildHttpRequest and BuildRequestBody read.
    /// </summary>
    public AliyunClient(ModelDescriptor descriptor) : base(descriptor)
    {
        _httpClient = new HttpClient
        {
            Timeout = DefaultTimeout
        };
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// 非流式聊天调用
    /// </summary>
    public override async Task<ChatResult> ChatAsync(
        string prompt,
        string? systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        ThinkingLevel? thinkingLevel = null)
    {
        // Started before the request is built and sent, so the latency and duration that
        // ParseNonStreamResponse reports include network time.
        var sw = Stopwatch.StartNew();

        // 阿里云要求：非流式调用时不能设置 enable_thinking = true
        if (useReasoningMode && !IsThinkingModel(Descriptor.Name))
        {
            Logger.Info("⚠️ 阿里云通义千问非流式调用不支持 enable_thinking 参数，推理模式将被忽略");
            Logger.Info("💡 建议：使用流式调用（ChatStreamAsync）或使用 Thinking 模型（如 qwen3-235b-a22b-thinking-2507）");
            // Clearing the flag keeps the value logged by BuildHttpRequest accurate.
            // BuildRequestBody also omits enable_thinking for any non-stream call.
            useReasoningMode = false; // 强制禁用推理模式
        }

        // Declared outside the try so the finally block can dispose the response whichever way the
        // method exits.
        HttpResponseMessage? response = null;

        try
        {
            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, stream: false, temperature, topP);
            // No completion option is given, so SendAsync buffers the whole body before returning.
            // No cancellation token is passed, so only the ten-minute timeout bounds this call.
            response = await _httpClient.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"阿里云通义千问 API 请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                // The service's error body goes into the message. This exception passes through
                // the first catch below unchanged.
                throw new DorrinorAIException($"阿里云通义千问 API 返回错误: {response.StatusCode} - {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            Logger.Info($"阿里云通义千问非流式响应接收完成，耗时: {sw.ElapsedMilliseconds}ms");

            // prompt.Length is the fallback input count when the reply has no usable
            // prompt_tokens. For a multimodal prompt this length includes the prefix and the JSON
            // text.
            return ParseNonStreamResponse(responseContent, sw, prompt.Length);
        }
        catch (DorrinorAIException)
        {
            // A DorrinorAIException is rethrown as is, so errors already built above are not wrapped a
            // second time by the general catch.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"阿里云通义千问 ChatAsync 调用失败: {ex.Message}", ex);
            // Any other failure is logged and wrapped, with the original kept as the inner
            // exception. Examples are HttpRequestException, the TaskCanceledException raised by a
            // timeout, or a JsonException from building a multimodal body.
            throw new DorrinorAIException($"阿里云通义千问调用失败: {ex.Message}", ex);
        }
        finally
        {
            // Runs on every exit path, including after an error body has been read.
            response?.Dispose();
        }
    }

    /// <summary>
    /// 流式聊天调用
    /// </summary>
    public override async IAsyncEnumerable<ChatResult> ChatStreamAsync(
        string prompt,
        string? systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        Action<StreamChunk>? onTokenReceived,
        ThinkingLevel? thinkingLevel = null)
    {
        var sw = Stopwatch.StartNew();
        // The call's stopwatch also becomes StartTime, so ProcessStreamLine measures first-token
        // latency from the same start as the total duration.
        var stats = new StreamStats { StartTime = sw };
        HttpResponseMessage? response = null;
        // The result is held here and yielded after the try, because C# does not allow yield
        // return inside a try block that has a catch clause.
        ChatResult? finalResult = null;

        try
        {
            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, stream: true, temperature, topP);
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // line by line as the server writes it. The token cancels both the send and the later
            // reads.
            response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"阿里云通义千问 API 流式请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                throw new DorrinorAIException($"阿里云通义千问 API 返回错误: {response.StatusCode} - {errorContent}");
            }

            // Returns the reasoning and answer text joined in arrival order. By this point stats
            // also holds the usage counts, the finish reason and the first-token latency.
            var (reasoning, answer) = await ProcessStreamResponseAsync(response, stats, onTokenReceived, cancellationToken).ConfigureAwait(false);

            // If cancellation is noticed between lines, the read loop ends normally and this
            // builds a result from the partial text. Cancellation during a read throws instead and
            // is wrapped below.
            finalResult = BuildFinalResult(sw, stats, reasoning, answer, prompt.Length);

            Console.WriteLine();
            Logger.Info($"阿里云通义千问流式响应完成，总耗时: {sw.ElapsedMilliseconds}ms");
        }
        catch (DorrinorAIException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"阿里云通义千问 ChatStreamAsync 调用失败: {ex.Message}", ex);
            throw new DorrinorAIException($"阿里云通义千问流式调用失败: {ex.Message}", ex);
        }
        finally
        {
            // Disposed before the yield below, so the connection is released before the caller
            // resumes.
            response?.Dispose();
        }

        // finalResult stays null only when an exception leaves the try, and then this point is
        // never reached. A call that completes therefore yields exactly one item.
        if (finalResult != null)
        {
            yield return finalResult;
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// 构建 HTTP 请求 - 使用 object 类型支持超长内容
    /// </summary>
    private HttpRequestMessage BuildHttpRequest(
        string prompt,
        string? systemPrompt,
        bool useReasoningMode,
        bool stream,
        double temperature,
        double topP)
    {
        // A Dictionary of objects is used so that optional keys such as enable_thinking and
        // stream_options appear only when added. System.Text.Json writes the anonymous objects by
        // their runtime type.
        var requestBody = BuildRequestBody(prompt, systemPrompt, useReasoningMode, stream, temperature, topP);
        var jsonRequest = JsonSerializer.Serialize(requestBody);

        Logger.Info($"阿里云通义千问请求: {Descriptor.Name}, 推理模式: {useReasoningMode}, 流式: {stream}");

        // The request is returned undisposed. Both callers own it and wrap it in using.
        var request = new HttpRequestMessage(HttpMethod.Post, Descriptor.Url)
        {
            Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json")
        };

        // 添加认证头
        if (!string.IsNullOrEmpty(Descriptor.ApiKey))
        {
            // 阿里云 DashScope API 使用 Bearer 认证（OpenAI 兼容模式）
            // 文档：https://help.aliyun.com/document_detail/2840359.html
            request.Headers.Add("Authorization", $"Bearer {Descriptor.ApiKey}");
        }

        return request;
    }

    /// <summary>
    /// 构建请求体 - 支持多模态消息和超长 Token 输出
    /// </summary>
    private object BuildRequestBody(
        string prompt,
        string? systemPrompt,
        bool useReasoningMode,
        bool stream,
        double temperature,
        double topP)
    {
        // Messages go out in order: an optional system message first, then exactly one user
        // message.
        var messages = new List<object>();

        // A null or empty system prompt adds no system message at all.
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            messages.Add(new { role = "system", content = systemPrompt });
        }

        // 支持多模态消息（图片 + 文本）
        if (prompt.StartsWith("__MULTIMODAL__"))
        {
            // 14 is the length of the "__MULTIMODAL__" prefix. The rest of the prompt must be a
            // JSON array of content parts such as text and image entries. Invalid JSON throws
            // JsonException, which the caller wraps in DorrinorAIException.
            var jsonParts = prompt.Substring(14);
            var contentArray = JsonSerializer.Deserialize<List<JsonElement>>(jsonParts);
            // Each JsonElement is serialized back as it was parsed, so the parts reach the service
            // in the shape the caller encoded them.
            messages.Add(new { role = "user", content = contentArray });
        }
        else
        {
            messages.Add(new { role = "user", content = prompt });
        }

        // max_tokens is always the fixed cap. Temperature and top_p are passed through without
        // range checks.
        var requestBody = new Dictionary<string, object>
        {
            ["model"] = Descriptor.Name,
            ["messages"] = messages,
            ["stream"] = stream,
            ["temperature"] = temperature,
            ["top_p"] = topP,
            ["max_tokens"] = DefaultMaxTokens
        };

        // 阿里云的 enable_thinking 参数定义：
        // - 对于 Thinking 模型（如 qwen3-235b-a22b-thinking-2507）：无需设置，该参数不支持
        // - 对于非 Thinking 模型（如 qwen3-235b-a22b-instruct-2507）：设置为 true 启用思考模式
        // 推理模式：通过 enable_thinking 参数控制非 Thinking 模型的推理能力
        // 注意：Thinking 模型（如 qwen3-235b-a22b-thinking-2507）不需要此参数，会自动返回 reasoning_content
        if (useReasoningMode && !IsThinkingModel(Descriptor.Name) && stream)
        {
            // Because stream is part of the condition, a non-stream request never carries this
            // flag, matching the check in ChatAsync.
            requestBody["enable_thinking"] = true;
        }

        // 添加 stream_options 以获取流式输出的 usage 统计
        if (stream)
        {
            // Asks the service for a final chunk carrying usage totals, which ProcessStreamLine
            // reads before its choices check.
            requestBody["stream_options"] = new { include_usage = true };
        }

        return requestBody;
    }

    /// <summary>
    /// 判断是否为 Thinking 模型（这些模型会自动返回思考内容）
    /// </summary>
    private bool IsThinkingModel(string modelName)
    {
        // Matches the whole model name exactly, ignoring case.
        return ThinkingModels.Contains(modelName);
    }

    /// <summary>
    /// 解析非流式响应
    /// </summary>
    private ChatResult ParseNonStreamResponse(string responseContent, Stopwatch sw, int promptLength)
    {
        try
        {
            var response = JsonSerializer.Deserialize<JsonElement>(responseContent);

            // If choices is present but not an array, GetArrayLength throws
            // InvalidOperationException, which ChatAsync wraps. The DorrinorAIException thrown
            // here passes the JsonException catch below untouched.
            if (!response.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            {
                throw new DorrinorAIException("阿里云通义千问响应格式错误: 缺少 choices 字段");
            }

            var firstChoice = choices[0];

            // 检查是否有错误
            if (firstChoice.TryGetProperty("error", out var errorElement))
            {
                var errorCode = errorElement.TryGetProperty("code", out var codeElement)
                    ? codeElement.GetString() : "未知";
                var errorMessage = errorElement.TryGetProperty("message", out var msgElement)
                    ? msgElement.GetString() : "未知错误";

                Logger.Error($"阿里云通义千问返回错误: Code={errorCode}, Message={errorMessage}");
                throw new DorrinorAIException($"阿里云通义千问 API 错误 [{errorCode}]: {errorMessage}");
            }

            // 获取结束原因
            var finishReason = firstChoice.TryGetProperty("finish_reason", out var finishReasonElement)
                ? finishReasonElement.GetString()
                : null;

            // GetProperty throws KeyNotFoundException when message or content is missing, and
            // ChatAsync wraps it. A JSON null content becomes an empty answer.
            var message = firstChoice.GetProperty("message");
            var answer = message.GetProperty("content").GetString() ?? string.Empty;

            var reasoning = string.Empty;
            // reasoning_content is optional and may be JSON null. Either case leaves reasoning
            // empty.
            if (message.TryGetProperty("reasoning_content", out var reasoningElement) &&
                reasoningElement.ValueKind != JsonValueKind.Null)
            {
                reasoning = reasoningElement.GetString() ?? string.Empty;
            }

            // 解析 usage 统计（含优化：使用 API 返回值，后备使用消息长度）
            int inputTokens = 0, outputTokens = 0;
            if (response.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                if (usage.TryGetProperty("prompt_tokens", out var promptTokensElement) &&
                    promptTokensElement.ValueKind == JsonValueKind.Number)
                {
                    inputTokens = promptTokensElement.GetInt32();
                }

                if (usage.TryGetProperty("completion_tokens", out var completionTokensElement) &&
                    completionTokensElement.ValueKind == JsonValueKind.Number)
                {
                    outputTokens = completionTokensElement.GetInt32();
                }
            }

            // 优化：优先使用 API 返回的统计数据
            // 后备方案：仅当 API 未返回数据时使用消息长度
            var finalInputTokens = inputTokens > 0 ? inputTokens : promptLength;
            // Example: with no usage block, 200 characters of reasoning and 50 of answer give 250
            // output tokens. If completion_tokens reports 120, the result is 120.
            var finalOutputTokens = outputTokens > 0 ? outputTokens : reasoning.Length + answer.Length;

            // ReasoningTokens and AnswerTokens are character counts. FirstTokenLatency equals the
            // total elapsed time because the whole body arrives at once. TokensPerSecond uses only
            // the reported completion_tokens, so it is 0 without usage; 120 tokens in 3000 ms give
            // 40.
            return new ChatResult
            {
                InputTokens = finalInputTokens,
                OutputTokens = finalOutputTokens,
                ReasoningTokens = reasoning.Length,
                AnswerTokens = answer.Length,
                FirstTokenLatency = (int)sw.ElapsedMilliseconds,
                TotalDuration = sw.Elapsed,
                TokensPerSecond = sw.ElapsedMilliseconds > 0 && outputTokens > 0
                    ? outputTokens / (sw.ElapsedMilliseconds / 1000.0)
                    : 0,
                Reasoning = reasoning,
                Answer = answer,
                FinishReason = finishReason  // 提取并返回结束原因
            };
        }
        catch (JsonException ex)
        {
            // Only JSON parse errors are caught here. Other exceptions reach ChatAsync's general
            // catch.
            Logger.Error($"阿里云通义千问响应解析失败: {ex.Message}");
            throw new DorrinorAIException($"阿里云通义千问响应解析失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 处理流式响应
    /// </summary>
    private async Task<(string reasoning, string answer)> ProcessStreamResponseAsync(
        HttpResponseMessage response,
        StreamStats stats,
        Action<StreamChunk>? onTokenReceived,
        CancellationToken cancellationToken)
    {
        // The reader owns the stream (leaveOpen is false), and both are disposed when this method
        // returns.
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // The body is always decoded as UTF-8, since byte-order-mark detection is off.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: false);
        var reasoningBuilder = new StringBuilder();
        var answerBuilder = new StringBuilder();

        string? line;
        // The token is checked before each read, and ReadLineAsync also throws if the token is
        // cancelled while it waits. A null line means the stream has ended.
        while (!cancellationToken.IsCancellationRequested &&
               (line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
        {
            // Blank lines separate server-sent events and carry no data.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // ProcessStreamLine returns at most one chunk per line, taking reasoning first when a
            // delta holds both.
            var chunk = ProcessStreamLine(line, stats);
            if (chunk != null)
            {
                // The callback runs on this loop before the text is appended. An exception from it
                // ends the stream and ChatStreamAsync wraps it.
                onTokenReceived?.Invoke(chunk);

                if (chunk.Type == ChunkType.Reasoning)
                {
                    reasoningBuilder.Append(chunk.Content);
                }
                else if (chunk.Type == ChunkType.Answer)
                {
                    answerBuilder.Append(chunk.Content);
                }
            }
        }

        return (reasoningBuilder.ToString(), answerBuilder.ToString());
    }

    /// <summary>
    /// 处理单行流式数据
    /// </summary>
    private StreamChunk? ProcessStreamLine(string line, StreamStats stats)
    {
        // Only data lines are parsed. Comment, event or id lines are ignored.
        if (!line.StartsWith("data: "))
        {
            return null;
        }

        // 6 is the length of the "data: " prefix, so "data: [DONE]" yields "[DONE]".
        var jsonData = line.Substring(6).Trim();
        // The end marker carries no JSON.
        if (jsonData == "[DONE]")
        {
            return null;
        }

        try
        {
            var jsonElement = JsonSerializer.Deserialize<JsonElement>(jsonData);

            // 解析 usage 统计（含优化：使用 API 返回值）
            // 注意：阿里云 stream_options.include_usage 在最后一个 choices 为空的数据块中返回，须在下面的 choices 检查之前读取
            var usageDetected = false;
            // A reported completion_tokens overwrites the running character sum in
            // stats.OutputTokens, so the service total wins. usageDetected applies only to this
            // line, and later lines without usage add their lengths again.
            if (jsonElement.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                if (usage.TryGetProperty("prompt_tokens", out var promptTokensElement) &&
                    promptTokensElement.ValueKind == JsonValueKind.Number)
                {
                    stats.InputTokens = promptTokensElement.GetInt32();
                }

                if (usage.TryGetProperty("completion_tokens", out var completionTokensElement) &&
                    completionTokensElement.ValueKind == JsonValueKind.Number)
                {
                    stats.OutputTokens = completionTokensElement.GetInt32();
                    usageDetected = true;
                }
            }

            // The usage-only final chunk has an empty choices array and stops here, after its
            // counts are stored.
            if (!jsonElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            {
                return null;
            }

            var firstChoice = choices[0];

            // 检查是否有错误
            if (firstChoice.TryGetProperty("error", out var errorElement))
            {
                var errorCode = errorElement.TryGetProperty("code", out var codeElement)
                    ? codeElement.GetString() : "未知";
                var errorMessage = errorElement.TryGetProperty("message", out var msgElement)
                    ? msgElement.GetString() : "未知错误";

                Logger.Error($"阿里云通义千问流式响应错误: Code={errorCode}, Message={errorMessage}");
                // Unlike a parse error, a service error ends the stream. It propagates through
                // ProcessStreamResponseAsync, and ChatStreamAsync rethrows it unchanged.
                throw new DorrinorAIException($"阿里云通义千问 API 错误 [{errorCode}]: {errorMessage}");
            }

            // 检查是否有 finish_reason
            if (firstChoice.TryGetProperty("finish_reason", out var finishReasonElement)
                && !finishReasonElement.ValueEquals("null"))
            {
                var finishReason = finishReasonElement.GetString();
                // The last non-empty reason seen wins, because later chunks overwrite earlier
                // ones.
                if (!string.IsNullOrEmpty(finishReason))
                {
                    // 记录结束原因，后续在 BuildFinalResult 中使用
                    stats.FinishReason = finishReason;
                }
            }

            // Chunks without a delta end here, before first-token latency is recorded.
            if (!firstChoice.TryGetProperty("delta", out var delta))
            {
                return null;
            }

            // 记录首次响应延迟
            if (!stats.FirstTokenReceived)
            {
                // Recorded at the first line that has a delta, even an empty one, so it can come
                // before the first visible text.
                stats.FirstTokenLatency = (int)stats.StartTime.ElapsedMilliseconds;
                stats.FirstTokenReceived = true;
            }

            // 提取推理和回答内容
            if (delta.TryGetProperty("reasoning_content", out var reasoningElement))
            {
                var reasoningContent = reasoningElement.GetString();
                if (!string.IsNullOrEmpty(reasoningContent))
                {
                    // Counts characters as an approximate token figure.
                    stats.ReasoningTokens += reasoningContent.Length;

                    // 如果没有从 API 获取统计数据，则累加到输出总数
                    if (!usageDetected)
                    {
                        stats.OutputTokens += reasoningContent.Length;
                    }

                    // Returning here skips any content in the same delta.
                    return new StreamChunk(reasoningContent, ChunkType.Reasoning);
                }
            }

            if (delta.TryGetProperty("content", out var contentElement))
            {
                var answerContent = contentElement.GetString();
                if (!string.IsNullOrEmpty(answerContent))
                {
                    stats.AnswerTokens += answerContent.Length;

                    // 如果没有从 API 获取统计数据，则累加到输出总数
                    if (!usageDetected)
                    {
                        stats.OutputTokens += answerContent.Length;
                    }

                    return new StreamChunk(answerContent, ChunkType.Answer);
                }
            }

            return null;
        }
        catch (JsonException ex)
        {
            // A malformed line is logged and skipped, so one bad chunk does not end the stream.
            Logger.Error($"阿里云通义千问流式数据解析失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 构建最终结果 - 改进统计逻辑
    /// </summary>
    private ChatResult BuildFinalResult(
        Stopwatch sw,
        StreamStats stats,
        string reasoning,
        string answer,
        int promptLength)
    {
        // Stopped once, so TotalDuration and the rate below use the same elapsed value.
        sw.Stop();

        // 优化：优先使用 API 返回的统计数据
        // 后备方案：仅当 API 未返回数据时使用消息长度
        var inputTokens = stats.InputTokens > 0 ? stats.InputTokens : promptLength;
        // Example: if usage reported 300 completion tokens, the result is 300. Without usage,
        // stats.OutputTokens already holds the character sum, such as 250. The length fallback
        // applies only when that sum is also 0.
        var outputTokens = stats.OutputTokens > 0 ? stats.OutputTokens : reasoning.Length + answer.Length;

        // TokensPerSecond divides stats.OutputTokens by elapsed seconds, so 300 tokens over 6000
        // ms give 50.
        return new ChatResult
        {
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            ReasoningTokens = stats.ReasoningTokens,
            AnswerTokens = stats.AnswerTokens,
            FirstTokenLatency = stats.FirstTokenLatency,
            TotalDuration = sw.Elapsed,
            TokensPerSecond = sw.ElapsedMilliseconds > 0 && stats.OutputTokens > 0
                ? stats.OutputTokens / (sw.ElapsedMilliseconds / 1000.0)
                : 0,
            Reasoning = reasoning,
            Answer = answer,
            FinishReason = stats.FinishReason  // 返回结束原因
        };
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // A second call returns here without touching the disposed HttpClient.
        if (_disposed)
        {
            return;
        }

        _httpClient?.Dispose();
        _disposed = true;
    }

    #endregion

    #region Inner Class

    /// <summary>
    /// 流式统计信息
    /// </summary>
    private class StreamStats
    {
        /// <summary>
        /// Per-call mutable counters, written by ProcessStreamLine and read by BuildFinalResult.
        /// Each ChatStreamAsync call creates its own instance.
        /// </summary>
        public bool FirstTokenReceived { get; set; }
        public int FirstTokenLatency { get; set; }
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int ReasoningTokens { get; set; }
        public int AnswerTokens { get; set; }
        /// <summary>
        /// ChatStreamAsync replaces this default stopwatch with the call's own stopwatch.
        /// </summary>
        public Stopwatch StartTime { get; set; } = Stopwatch.StartNew();
        public string? FinishReason { get; set; }  // 流式响应的结束原因
    }

    #endregion
}
