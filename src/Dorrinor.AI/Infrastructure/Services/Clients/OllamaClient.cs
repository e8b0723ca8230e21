/*
 * Sends chat requests for one configured model over HTTP and turns each reply into a ChatResult
 * whose reasoning is split from the answer by <think> tags. Both public methods build the POST
 * through BuildHttpRequest and BuildRequestBody. The non-streaming path reads the whole body and
 * hands it to ParseNonStreamResponse and ExtractThinkContent. The streaming path reads "data: "
 * lines through ProcessStreamResponseAsync, ProcessStreamLine and UpdateChunkType, collects counts
 * in a StreamStats and finishes in BuildFinalResult. Token counts are character lengths unless a
 * usage block supplies numbers. One HttpClient serves every call for the instance's lifetime until
 * Dispose releases it.
 */
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Models;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services.Clients;

/// <summary>
/// Ollama 客户端（支持流式传输）
/// </summary>
/// <remarks>
/// <para><b>核心职责：</b></para>
/// <list type="bullet">
/// <item>负责与 Ollama API 交互（Chat 完成端点）</item>
/// <item>支持同步和流式响应</item>
/// <item>支持推理分离（&lt;think&gt;...&lt;/think&gt;）</item>
/// <item>实现超时控制（默认 10 分钟，适用于本地推理）</item>
/// </list>
/// 
/// <para><b>注意：</b></para>
/// Ollama 用于本地模型推理，超时时间较长
/// </remarks>
internal sealed class OllamaClient : ModelClientBase, IDisposable
{
    /// <summary>
    /// Applied to the shared HttpClient, so any single request that runs longer than ten minutes is
    /// aborted.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Created once in the constructor and reused for every request; Dispose releases it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private bool _disposed;
    /// <summary>
    /// Sent as options.num_predict, capping how many tokens the model may generate per request.
    /// </summary>
    private const int DefaultMaxTokens = 8192;

    /// <summary>
    /// 初始化 Ollama 客户端
    /// </summary>
    /// <param name="descriptor">模型描述符</param>
    public OllamaClient(ModelDescriptor descriptor) : base(descriptor)
    {
        _httpClient = new HttpClient { Timeout = DefaultTimeout };
    }

    /// <summary>
    /// 非流式聊天
    /// </summary>
    /// <param name="prompt">用户提示词</param>
    /// <param name="systemPrompt">系统提示词</param>
    /// <param name="useReasoningMode">是否启用推理模式</param>
    /// <param name="temperature">采样温度（0.0-2.0）</param>
    /// <param name="topP">nucleus sampling 参数（0.0-1.0）</param>
    /// <returns>对话结果</returns>
    public override async Task<ChatResult> ChatAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        ThinkingLevel? thinkingLevel = null)
    {
        // Started before the request, so latency and duration cover the full round trip, including
        // the time to send.
        var sw = Stopwatch.StartNew();
        HttpResponseMessage? response = null;

        try
        {
            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, false, temperature, topP);
            // Default completion option, so the whole body is buffered before this await returns.
            response = await _httpClient.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // The error body is read and included in the exception message so the caller sees
                // the server's explanation.
                var errorResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"Ollama API 请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorResponse}");
                throw new DorrinorAIException($"Ollama API 返回错误: {response.StatusCode} - {errorResponse}");
            }

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Logger.Info($"Ollama 非流式响应接收完成，耗时: {sw.ElapsedMilliseconds}ms");

            // Prompt length is passed as the fallback input-token count when the reply has no
            // usage data.
            return ParseNonStreamResponse(responseContent, sw, prompt.Length);
        }
        catch (DorrinorAIException)
        {
            // Errors already raised by this class pass through unchanged so they are not wrapped a
            // second time.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"Ollama ChatAsync 调用失败: {ex.Message}", ex);
            // Wraps anything else, such as transport errors, timeouts or a bad multimodal payload
            // from BuildRequestBody, in the library's exception type.
            throw new DorrinorAIException($"Ollama 调用失败: {ex.Message}", ex);
        }
        finally
        {
            // Released in finally so the response is freed on success and on every error path.
            response?.Dispose();
        }
    }

    /// <summary>
    /// 流式聊天
    /// </summary>
    /// <param name="prompt">用户提示词</param>
    /// <param name="systemPrompt">系统提示词</param>
    /// <param name="useReasoningMode">是否启用推理模式</param>
    /// <param name="temperature">采样温度（0.0-2.0）</param>
    /// <param name="topP">nucleus sampling 参数（0.0-1.0）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="onTokenReceived">流式回调</param>
    /// <returns>流式结果</returns>
    public override async IAsyncEnumerable<ChatResult> ChatStreamAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        Action<StreamChunk>? onTokenReceived,
        ThinkingLevel? thinkingLevel = null)
    {
        ChatResult? lastResult = null;
        HttpResponseMessage? response = null;
        try
        {
            // This stopwatch also becomes stats.StartTime, so first-token latency and total
            // duration share the same starting point.
            var stopwatch = Stopwatch.StartNew();
            var stats = new StreamStats { StartTime = stopwatch };

            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, true, temperature, topP);

            // ResponseHeadersRead returns once headers arrive, letting the body be read line by
            // line while the model is still generating.
            response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"Ollama API 流式请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorResponse}");
                throw new DorrinorAIException($"Ollama API 返回错误: {response.StatusCode} - {errorResponse}");
            }

            // Blocks until the stream ends or cancellation stops the loop, passing each chunk to
            // onTokenReceived as it arrives.
            var (reasoning, answer) = await ProcessStreamResponseAsync(
                response,
                stats,
                onTokenReceived,
                cancellationToken).ConfigureAwait(false);

            // Built inside the try because C# forbids yield return inside a try block that has a
            // catch clause.
            lastResult = BuildFinalResult(stopwatch, stats, reasoning, answer, prompt.Length);
            // Writes a newline to the console after the streamed output.
            Console.WriteLine();
            Logger.Info($"Ollama 流式响应完成，总耗时: {stopwatch.ElapsedMilliseconds}ms");
        }
        catch (DorrinorAIException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"Ollama ChatStreamAsync 调用失败: {ex.Message}", ex);
            throw new DorrinorAIException($"Ollama 流式调用失败: {ex.Message}", ex);
        }
        finally
        {
            response?.Dispose();
        }

        // The enumerator yields one item, the final aggregated result; incremental text reaches
        // callers only through the callback.
        if (lastResult != null)
        {
            yield return lastResult;
        }
    }

    #region 私有辅助方法

    /// <summary>
    /// 构建 HTTP 请求
    /// </summary>
    private HttpRequestMessage BuildHttpRequest(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        bool stream,
        double temperature,
        double topP)
    {
        var requestBody = BuildRequestBody(prompt, systemPrompt, useReasoningMode, stream, temperature, topP);
        var json = JsonSerializer.Serialize(requestBody);

        // Logs only the model name and flags, not the prompt text.
        Logger.Info($"Ollama 请求: {Descriptor.Name}, 推理模式: {useReasoningMode}, 流式: {stream}");

        var request = new HttpRequestMessage(HttpMethod.Post, Descriptor.Url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        // No Authorization header is sent when the key is empty or equals "EMPTY" in any letter
        // case.
        if (!string.IsNullOrEmpty(Descriptor.ApiKey) && !Descriptor.ApiKey.Equals("EMPTY", StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.Add("Authorization", $"Bearer {Descriptor.ApiKey}");
        }

        return request;
    }

    /// <summary>
    /// 构建请求体
    /// </summary>
    private object BuildRequestBody(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        bool stream,
        double temperature,
        double topP)
    {
        // The system message, when present, always comes before the user message.
        var messages = new List<object>();
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            messages.Add(new { role = "system", content = systemPrompt });
        }

        // 检查是否为多模态请求（JSON数组格式）
        if (prompt.StartsWith("__MULTIMODAL__"))
        {
            // 14 is the length of the "__MULTIMODAL__" marker, so the rest of the string must be a
            // JSON array.
            var jsonContent = prompt.Substring(14); // 移除 "__MULTIMODAL__" 前缀
            // Malformed JSON here throws JsonException, which ChatAsync catches and wraps.
            var multimodalContent = System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.JsonElement>>(jsonContent);

            // The parsed array is sent as the content value, so its parts go out as JSON rather
            // than as a string.
            messages.Add(new { role = "user", content = multimodalContent });
        }
        else
        {
            // 普通文本请求
            var userPrompt = useReasoningMode ? prompt : $"/no_think {prompt}";
            // When reasoning mode is off, the text is sent with a "/no_think " prefix; the
            // multimodal branch never adds this prefix.
            messages.Add(new { role = "user", content = userPrompt });
        }

        // A dictionary keeps the top-level keys exactly as written, and the anonymous options
        // object serializes as temperature, top_p and num_predict.
        return new Dictionary<string, object>
        {
            ["model"] = Descriptor.Name,
            ["messages"] = messages,
            ["stream"] = stream,
            ["options"] = new
            {
                temperature = temperature,
                top_p = topP,
                num_predict = DefaultMaxTokens
            }
        };
    }

    /// <summary>
    /// 解析非流式响应
    /// </summary>
    private ChatResult ParseNonStreamResponse(string responseContent, Stopwatch sw, int promptLength)
    {
        try
        {
            // Accepts two reply shapes: a choices array with message objects, or a single
            // top-level message.
            var data = JsonSerializer.Deserialize<JsonElement>(responseContent);
            
            // Ollama 的响应格式可能是 message 或 choices
            string content = string.Empty;
            // Prompt character length is the fallback input count, replaced only by
            // usage.prompt_tokens in the choices branch.
            int inputTokens = promptLength;
            int outputTokens;
            
            // An empty choices array falls through to the message check instead of throwing here.
            if (data.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                var choice = choices[0];
                if (choice.TryGetProperty("message", out var message))
                {
                    // GetProperty throws KeyNotFoundException if content is missing; that is not a
                    // JsonException, so ChatAsync wraps it instead.
                    content = message.GetProperty("content").GetString() ?? string.Empty;
                    outputTokens = content.Length;
                    
                    // Usage numbers, when present, override the character-length estimates.
                    if (data.TryGetProperty("usage", out var usage))
                    {
                        if (usage.TryGetProperty("prompt_tokens", out var pt))
                            inputTokens = pt.GetInt32();
                        if (usage.TryGetProperty("completion_tokens", out var ct))
                            outputTokens = ct.GetInt32();
                    }
                }
                else
                {
                    Logger.Error($"Ollama 响应格式错误: choices[0] 缺少 message 字段。响应内容: {responseContent}");
                    throw new DorrinorAIException("Ollama 响应格式错误: choices[0] 缺少 message 字段");
                }
            }
            else if (data.TryGetProperty("message", out var message2))
            {
                // This shape carries no usage block, so both counts remain character or prompt
                // lengths.
                content = message2.GetProperty("content").GetString() ?? string.Empty;
                outputTokens = content.Length;
            }
            else
            {
                Logger.Error($"Ollama 响应格式错误: 既没有 message 字段也没有 choices 字段。响应内容: {responseContent}");
                throw new DorrinorAIException("Ollama 响应格式错误: 缺少 message 或 choices 字段");
            }

            // The reasoning and answer counts are the lengths of the trimmed text, without the
            // tags.
            var (reasoning, answer) = ExtractThinkContent(content);
            var reasoningTokens = reasoning.Length;
            var answerTokens = answer.Length;

            // Rate example: 500 output characters in 2000 ms gives 500 / 2.0 = 250 per second;
            // zero elapsed time or zero output gives 0. First-token latency here equals total
            // elapsed time, because nothing arrives earlier.
            return new ChatResult
            {
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                ReasoningTokens = reasoningTokens,
                AnswerTokens = answerTokens,
                FirstTokenLatency = (int)sw.ElapsedMilliseconds,
                TotalDuration = sw.Elapsed,
                TokensPerSecond = sw.ElapsedMilliseconds > 0 && outputTokens > 0 
                    ? outputTokens / (sw.ElapsedMilliseconds / 1000.0) 
                    : 0,
                Reasoning = reasoning,
                Answer = answer,
                FinishReason = "stop"
            };
        }
        catch (JsonException ex)
        {
            // Only JSON syntax errors are converted here; the format errors raised above pass
            // through as they are.
            Logger.Error($"响应解析失败: {ex.Message}");
            throw new DorrinorAIException($"响应解析失败: {ex.Message}", ex);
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
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // leaveOpen is false, so disposing the reader also closes the response stream.
        using var reader = new StreamReader(stream, Encoding.UTF8, false, bufferSize: 1024, leaveOpen: false);
        
        var reasoningBuilder = new StringBuilder();
        var answerBuilder = new StringBuilder();
        // Starts in Answer, so text before any <think> tag counts as answer.
        var currentState = ChunkType.Answer;

        string? line;
        // A cancellation seen between lines ends the loop quietly with partial text; cancellation
        // during ReadLineAsync throws instead, and the caller's catch wraps that exception.
        while (!cancellationToken.IsCancellationRequested &&
               (line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
        {
            // Blank lines separate server-sent events and carry no data.
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var chunk = ProcessStreamLine(line, stats, ref currentState);
            if (chunk == null)
                continue;

            // The callback runs before the text is appended; an exception thrown by the callback
            // ends the stream.
            onTokenReceived?.Invoke(chunk);

            if (chunk.Type == ChunkType.Reasoning)
            {
                // Tag text is appended together with its token and is removed later by
                // CleanThinkTags.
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
    /// 处理流式行
    /// </summary>
    private StreamChunk? ProcessStreamLine(string line, StreamStats stats, ref ChunkType currentState)
    {
        // Only server-sent "data: " lines are used; any other line is ignored.
        if (!line.StartsWith("data: "))
            return null;

        // 6 is the length of "data: ".
        var data = line.Substring(6).Trim();
        // "[DONE]" is the end-of-stream sentinel and produces no chunk.
        if (data == "[DONE]")
            return null;

        try
        {
            var jsonData = JsonSerializer.Deserialize<JsonElement>(data);
            
            // Events without choices or delta are skipped, and counters are left unchanged.
            if (!jsonData.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
                return null;

            var choice = choices[0];
            if (!choice.TryGetProperty("delta", out var delta))
                return null;

            // Latency is recorded at the first event that has a delta, even if that delta has no
            // content.
            if (!stats.FirstTokenReceived)
            {
                stats.FirstTokenLatency = (int)stats.StartTime.ElapsedMilliseconds;
                stats.FirstTokenReceived = true;
            }

            if (delta.TryGetProperty("content", out var contentToken))
            {
                var token = contentToken.GetString();
                if (!string.IsNullOrEmpty(token))
                {
                    // State updates before counting, so a token holding a tag is counted in the
                    // state it switches to.
                    currentState = UpdateChunkType(currentState, token);
                    var tokenLength = token.Length;
                    
                    stats.OutputTokens += tokenLength;
                    
                    if (currentState == ChunkType.Reasoning)
                    {
                        stats.ReasoningTokens += tokenLength;
                    }
                    else
                    {
                        stats.AnswerTokens += tokenLength;
                    }

                    return new StreamChunk(token, currentState);
                }
            }

            return null;
        }
        catch (JsonException ex)
        {
            // A malformed line is logged and skipped; the stream goes on.
            Logger.Error($"Ollama 流式数据解析失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 更新块类型
    /// </summary>
    private ChunkType UpdateChunkType(ChunkType currentState, string token)
    {
        // The open tag is checked first, so a token holding both tags, such as "<think></think>",
        // leaves the state at Reasoning.
        if (token.Contains("<think>"))
            return ChunkType.Reasoning;
        if (token.Contains("</think>"))
            return ChunkType.Answer;
        return currentState;
    }

    /// <summary>
    /// 构建最终结果
    /// </summary>
    private ChatResult BuildFinalResult(
        Stopwatch sw,
        StreamStats stats,
        string reasoning,
        string answer,
        int promptLength)
    {
        // Stopped first so TotalDuration and the rate calculation read the same elapsed time.
        sw.Stop();

        // Tags are removed only from the text; the stats counts still include the tag characters.
        reasoning = CleanThinkTags(reasoning);
        answer = CleanThinkTags(answer);

        // Zero counts fall back to prompt length and text length, and a missing finish reason
        // becomes "stop".
        return new ChatResult
        {
            InputTokens = stats.InputTokens > 0 ? stats.InputTokens : promptLength,
            OutputTokens = stats.OutputTokens > 0 ? stats.OutputTokens : reasoning.Length + answer.Length,
            ReasoningTokens = stats.ReasoningTokens,
            AnswerTokens = stats.AnswerTokens,
            FirstTokenLatency = stats.FirstTokenLatency,
            TotalDuration = sw.Elapsed,
            TokensPerSecond = sw.ElapsedMilliseconds > 0 && stats.OutputTokens > 0
                ? stats.OutputTokens / (sw.ElapsedMilliseconds / 1000.0)
                : 0,
            Reasoning = reasoning,
            Answer = answer,
            FinishReason = stats.FinishReason ?? "stop"
        };
    }

    /// <summary>
    /// 提取思考内容（实例方法）
    /// </summary>
    private (string reasoning, string answer) ExtractThinkContent(string content)
    {
        if (string.IsNullOrEmpty(content))
            return (string.Empty, string.Empty);

        const string thinkOpenTag = "<think>";
        const string thinkCloseTag = "</think>";

        // Ordinal search finds the first occurrence of each tag, so any later tags stay in the
        // answer.
        var openIndex = content.IndexOf(thinkOpenTag, StringComparison.Ordinal);
        var closeIndex = content.IndexOf(thinkCloseTag, StringComparison.Ordinal);

        // If a tag is missing or out of order, all text is treated as answer.
        if (openIndex == -1 || closeIndex == -1 || closeIndex <= openIndex)
            return (string.Empty, content.Trim());

        // Example: for "<think>abc</think> hi", openIndex 0 and closeIndex 10 give Substring(7, 3)
        // = "abc", and the answer is " hi" trimmed to "hi".
        var reasoning = content.Substring(openIndex + thinkOpenTag.Length, closeIndex - openIndex - thinkOpenTag.Length).Trim();
        var answer = content.Substring(closeIndex + thinkCloseTag.Length).Trim();

        return (reasoning, answer);
    }

    /// <summary>
    /// 清理思考标签
    /// </summary>
    private string CleanThinkTags(string text)
    {
        // Null or empty input is returned as it is, so null stays null.
        if (string.IsNullOrEmpty(text))
            return text;

        return text
            .Replace("<think>", string.Empty)
            .Replace("</think>", string.Empty)
            .Trim();
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
            return;

        _httpClient?.Dispose();
        _disposed = true;
    }

    #endregion

    /// <summary>
    /// Mutable per-call counters shared by reference among the streaming helpers; a new instance is
    /// made for each call.
    /// </summary>
    private class StreamStats
    {
        public bool FirstTokenReceived { get; set; }
        /// <summary>
        /// The default stopwatch is replaced by the caller's stopwatch in ChatStreamAsync.
        /// </summary>
        public Stopwatch StartTime { get; set; } = Stopwatch.StartNew();
        public int FirstTokenLatency { get; set; }
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int ReasoningTokens { get; set; }
        public int AnswerTokens { get; set; }
        public string? FinishReason { get; set; }
    }
}
