/*
 * Sends chat requests to the HTTP endpoint given by a ModelDescriptor and turns the JSON replies
 * into ChatResult values, either from one buffered response or from a server-sent event stream.
 * Both paths build the same request through BuildHttpRequest and BuildRequestBody. The buffered
 * path parses the whole body in ParseNonStreamResponse. The streaming path reads lines in
 * ProcessStreamResponseAsync, lets ProcessStreamLine update a per-call StreamStats and return text
 * chunks, then summarises everything in BuildFinalResult. Failures reach callers as
 * DorrinorAIException, and the instance owns one HttpClient until Dispose.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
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
/// 火山引擎（VolcEngine）模型客户端，支持推理/非推理双模式
/// - 推理模式: thinking.type = "enabled" → reasoning_content + content
/// - 非推理模式: thinking.type = "disabled" → 仅 content
/// </summary>
internal sealed class VolcanoEngineClient : ModelClientBase, IDisposable
{
    /// <summary>
    /// Created once per instance and reused by every call; only Dispose releases it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private bool _disposed;

    /// <summary>
    /// Set as HttpClient.Timeout, so it bounds every request sent through _httpClient in place of
    /// the library's 100-second default.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);

    public VolcanoEngineClient(ModelDescriptor descriptor) : base(descriptor)
    {
        _httpClient = new HttpClient { Timeout = DefaultTimeout };
    }

    /// <summary>
    /// Sends a non-streaming request and reads the whole body before parsing, so the stopwatch
    /// passed to ParseNonStreamResponse covers the full round trip.
    /// </summary>
    public override async Task<ChatResult> ChatAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        ThinkingLevel? thinkingLevel = null)
    {
        var sw = Stopwatch.StartNew();
        HttpResponseMessage? response = null;

        try
        {
            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, false, temperature, topP);
            response = await _httpClient.SendAsync(request).ConfigureAwait(false);

            // The error body is read and put into the exception so the caller sees the server's
            // own message, not just the status code.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"火山引擎 API 请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                throw new DorrinorAIException($"火山引擎 API 返回错误: {response.StatusCode} - {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Logger.Info($"火山引擎非流式响应接收完成，耗时: {sw.ElapsedMilliseconds}ms");

            return ParseNonStreamResponse(responseContent, sw, prompt.Length);
        }
        catch (DorrinorAIException) { throw; }
        catch (Exception ex)
        {
            // Only exceptions other than DorrinorAIException get here, such as network errors,
            // timeout cancellations or a malformed multimodal prompt; they are logged and wrapped
            // once, so callers handle a single exception type.
            Logger.Error($"火山引擎 ChatAsync 调用失败: {ex.Message}", ex);
            throw new DorrinorAIException($"火山引擎调用失败: {ex.Message}", ex);
        }
        finally { response?.Dispose(); }
    }

    /// <summary>
    /// Yields at most one ChatResult, after the whole stream has been read; text reaches the caller
    /// earlier through onTokenReceived. C# does not allow yield return inside a try block that has
    /// a catch clause, so the result is kept in chatResult and yielded after the try.
    /// </summary>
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
        // Declared outside the try so that finally can dispose the response and the result
        // outlives the block.
        HttpResponseMessage? response = null;
        Stopwatch? sw = null;
        StreamStats? stats = null;
        ChatResult? chatResult = null;

        try
        {
            sw = Stopwatch.StartNew();
            stats = new StreamStats { StartTime = sw };
            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, true, temperature, topP);

            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // line by line; without it the whole stream would be buffered before any chunk was
            // passed on.
            response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
            ).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"火山引擎 API 流式请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                throw new DorrinorAIException($"火山引擎 API 返回错误: {response.StatusCode} - {errorContent}");
            }

            // If cancellation is requested between lines, this returns the partial text rather
            // than throwing, and a result is still built and yielded.
            var (reasoningContent, answerContent) = await ProcessStreamResponseAsync(
                response, stats, onTokenReceived, cancellationToken
            ).ConfigureAwait(false);

            chatResult = BuildFinalResult(sw, stats, reasoningContent, answerContent, prompt.Length);
            Console.WriteLine();
            Logger.Info($"火山引擎流式响应完成，总耗时: {sw.ElapsedMilliseconds}ms");
        }
        catch (DorrinorAIException) { throw; }
        catch (Exception ex)
        {
            // This also wraps OperationCanceledException raised by SendAsync or ReadLineAsync when
            // the token is cancelled mid-call.
            Logger.Error($"火山引擎 ChatStreamAsync 调用失败: {ex.Message}", ex);
            throw new DorrinorAIException($"火山引擎流式调用失败: {ex.Message}", ex);
        }
        finally { response?.Dispose(); }

        // Reached only when the try block finished without throwing.
        if (chatResult != null)
        {
            yield return chatResult;
        }
    }

    // ─── 共用逻辑 ───

    private HttpRequestMessage BuildHttpRequest(
        string prompt, string systemPrompt,
        bool useReasoningMode, bool stream,
        double temperature, double topP)
    {
        // The returned message belongs to the caller, and both callers dispose it with using.
        var requestBody = BuildRequestBody(prompt, systemPrompt, useReasoningMode, stream, temperature, topP);
        var json = JsonSerializer.Serialize(requestBody);

        Logger.Info($"火山引擎请求: {Descriptor.Name}, Thinking模式: {(useReasoningMode ? "enabled" : "disabled")}, 流式: {stream}");

        var request = new HttpRequestMessage(HttpMethod.Post, Descriptor.Url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        // With an empty ApiKey the request is sent with no Authorization header.
        if (!string.IsNullOrEmpty(Descriptor.ApiKey))
        {
            request.Headers.Add("Authorization", $"Bearer {Descriptor.ApiKey}");
        }

        return request;
    }

    /// <summary>
    /// A dictionary is used so stream_options can be added only for streaming. The system message
    /// is included only when it is non-empty.
    /// </summary>
    private object BuildRequestBody(string prompt, string systemPrompt,
        bool useReasoningMode, bool stream,
        double temperature, double topP)
    {
        var messages = new List<object>();
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            messages.Add(new { role = "system", content = systemPrompt });
        }

        // The prefix is 14 characters, so Substring(14) strips exactly it; the rest must be a JSON
        // array whose elements become the user content as is. Invalid JSON throws JsonException,
        // which the callers wrap.
        if (prompt.StartsWith("__MULTIMODAL__"))
        {
            var jsonArray = prompt.Substring(14);
            var contentArray = JsonSerializer.Deserialize<List<JsonElement>>(jsonArray);
            messages.Add(new { role = "user", content = contentArray! });
        }
        else
        {
            messages.Add(new { role = "user", content = prompt });
        }

        const int DefaultMaxTokens = 8192;
        // max_tokens is fixed for every request, and thinking.type carries the reasoning switch as
        // "enabled" or "disabled".
        var body = new Dictionary<string, object>
        {
            ["model"] = Descriptor.Name,
            ["messages"] = messages,
            ["stream"] = stream,
            ["temperature"] = temperature,
            ["top_p"] = topP,
            ["max_tokens"] = DefaultMaxTokens,
            ["thinking"] = new { type = useReasoningMode ? "enabled" : "disabled" }
        };

        // Asks the server to send usage in a final chunk, which ProcessStreamLine reads.
        if (stream)
        {
            body["stream_options"] = new { include_usage = true };
        }

        return body;
    }

    /// <summary>
    /// Reads only the first choice. Without usage, InputTokens falls back to the prompt's character
    /// count and OutputTokens to reasoning plus answer length: a 120-character prompt with 300
    /// reasoning and 50 answer characters gives 120 and 350. TokensPerSecond uses only reported
    /// usage and is 0 without it.
    /// </summary>
    private ChatResult ParseNonStreamResponse(string responseContent, Stopwatch sw, int promptLength)
    {
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(responseContent);

            if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            {
                throw new DorrinorAIException("火山引擎响应格式错误: 缺少 choices 字段");
            }

            var choice = choices[0];

            // An error object inside a choice counts as failure even though the HTTP status was a
            // success.
            if (choice.TryGetProperty("error", out var errorElement))
            {
                var errorCode = errorElement.TryGetProperty("code", out var code) ? code.GetInt32() : 0;
                var errorMsg = errorElement.TryGetProperty("message", out var msg) ? msg.GetString() : "未知错误";
                Logger.Error($"火山引擎返回错误: Code={errorCode}, Message={errorMsg}");
                throw new DorrinorAIException($"火山引擎 API 错误 [{errorCode}]: {errorMsg}");
            }

            var finishReason = choice.TryGetProperty("finish_reason", out var fr) ? fr.GetString() : null;
            // GetProperty throws KeyNotFoundException, not JsonException, when message or content
            // is missing; it escapes the catch below and is wrapped in ChatAsync.
            var message = choice.GetProperty("message");
            var answerText = message.GetProperty("content").GetString() ?? string.Empty;
            var reasoningText = string.Empty;

            // A missing or null reasoning_content, as in non-reasoning mode, leaves reasoningText
            // empty.
            if (message.TryGetProperty("reasoning_content", out var rc) &&
                rc.ValueKind != JsonValueKind.Null)
            {
                reasoningText = rc.GetString() ?? string.Empty;
            }

            int inputTokens = 0, outputTokens = 0;
            if (root.TryGetProperty("usage", out var usage))
            {
                if (usage.TryGetProperty("prompt_tokens", out var pt))
                    inputTokens = pt.GetInt32();
                if (usage.TryGetProperty("completion_tokens", out var ct))
                    outputTokens = ct.GetInt32();
            }

            // FirstTokenLatency equals the full elapsed time here, because the whole reply arrives
            // at once. For example, 500 reported output tokens over 2000 ms give 250 tokens per
            // second.
            return new ChatResult
            {
                InputTokens = inputTokens > 0 ? inputTokens : promptLength,
                OutputTokens = outputTokens > 0 ? outputTokens : reasoningText.Length + answerText.Length,
                ReasoningTokens = reasoningText.Length,
                AnswerTokens = answerText.Length,
                FirstTokenLatency = (int)sw.ElapsedMilliseconds,
                TotalDuration = sw.Elapsed,
                TokensPerSecond = sw.ElapsedMilliseconds > 0 && outputTokens > 0
                    ? outputTokens / (sw.ElapsedMilliseconds / 1000.0) : 0,
                Reasoning = reasoningText,
                Answer = answerText,
                FinishReason = finishReason
            };
        }
        catch (JsonException ex)
        {
            Logger.Error($"火山引擎响应解析失败: {ex.Message}");
            throw new DorrinorAIException($"火山引擎响应解析失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The loop checks the token before each read and also passes it to ReadLineAsync, so it stops
    /// either between lines or with an OperationCanceledException during a read.
    /// </summary>
    private async Task<(string reasoning, string answer)> ProcessStreamResponseAsync(
        HttpResponseMessage response, StreamStats stats,
        Action<StreamChunk>? onTokenReceived, CancellationToken cancellationToken)
    {
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // With leaveOpen false, disposing the reader also closes the response stream.
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, leaveOpen: false);

        var reasoningBuilder = new StringBuilder();
        var answerBuilder = new StringBuilder();

        string? line;
        while (!cancellationToken.IsCancellationRequested &&
               (line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
        {
            // Blank lines separate server-sent events and carry no data.
            if (string.IsNullOrWhiteSpace(line)) continue;

            var chunk = ProcessStreamLine(line, stats);
            if (chunk != null)
            {
                // The callback runs before the text is stored; an exception it throws ends the
                // stream and is wrapped by ChatStreamAsync.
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
    /// Returns null for lines that are not data lines, for the [DONE] marker, for usage-only chunks
    /// and for deltas with no text. Reasoning text is checked before answer text.
    /// </summary>
    private StreamChunk? ProcessStreamLine(string line, StreamStats stats)
    {
        if (!line.StartsWith("data: ")) return null;

        // Substring(6) removes exactly the "data: " prefix.
        var data = line.Substring(6).Trim();
        if (data == "[DONE]") return null;

        try
        {
            var chunk = JsonSerializer.Deserialize<JsonElement>(data);

            // With include_usage the usage arrives in a final chunk whose choices is empty, so it is
            // read before the choices check below.
            var hasUsageTokens = false;
            if (chunk.TryGetProperty("usage", out var usage) && usage.ValueKind != JsonValueKind.Null)
            {
                if (usage.TryGetProperty("prompt_tokens", out var pt) && pt.ValueKind != JsonValueKind.Null)
                {
                    stats.InputTokens = pt.GetInt32();
                }

                if (usage.TryGetProperty("completion_tokens", out var ct) && ct.ValueKind != JsonValueKind.Null)
                {
                    stats.OutputTokens = ct.GetInt32();
                    hasUsageTokens = true;
                }
            }

            if (!chunk.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
                return null;

            var choice = choices[0];

            if (choice.TryGetProperty("error", out var errorElement))
            {
                var errorCode = errorElement.TryGetProperty("code", out var code) ? code.GetInt32() : 0;
                var errorMsg = errorElement.TryGetProperty("message", out var msg) ? msg.GetString() : "未知错误";
                Logger.Error($"火山引擎流式响应错误: Code={errorCode}, Message={errorMsg}");
                // DorrinorAIException is not a JsonException, so it passes through the catch below and
                // aborts the stream.
                throw new DorrinorAIException($"火山引擎 API 错误 [{errorCode}]: {errorMsg}");
            }

            if (choice.TryGetProperty("finish_reason", out var fr) &&
                fr.ValueKind != JsonValueKind.Null)
            {
                var reason = fr.GetString();
                if (!string.IsNullOrEmpty(reason))
                {
                    stats.FinishReason = reason;
                }
            }

            if (!choice.TryGetProperty("delta", out var delta))
                return null;

            // The first choice with any delta sets the latency, even a delta without text.
            // StartTime is the caller's stopwatch, so this is measured from request start.
            if (!stats.FirstTokenReceived)
            {
                stats.FirstTokenLatency = (int)stats.StartTime.ElapsedMilliseconds;
                stats.FirstTokenReceived = true;
            }

            if (delta.TryGetProperty("reasoning_content", out var rc) && rc.ValueKind != JsonValueKind.Null)
            {
                var reasoning = rc.GetString();
                if (!string.IsNullOrEmpty(reasoning))
                {
                    stats.ReasoningTokens += reasoning.Length;
                    // Without completion_tokens on this line, character lengths are added as an
                    // estimate. A later usage chunk overwrites the running total: 100 estimated
                    // characters become, say, 35 once usage reports 35.
                    if (!hasUsageTokens)
                    {
                        stats.OutputTokens += reasoning.Length;
                    }
                    return new StreamChunk(reasoning, ChunkType.Reasoning);
                }
            }

            if (delta.TryGetProperty("content", out var content) && content.ValueKind != JsonValueKind.Null)
            {
                var text = content.GetString();
                if (!string.IsNullOrEmpty(text))
                {
                    stats.AnswerTokens += text.Length;
                    if (!hasUsageTokens)
                    {
                        stats.OutputTokens += text.Length;
                    }
                    return new StreamChunk(text, ChunkType.Answer);
                }
            }

            return null;
        }
        catch (JsonException ex)
        {
            // A malformed line is logged and skipped, and the stream goes on.
            Logger.Error($"火山引擎流式数据解析失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Stops the shared stopwatch so TotalDuration is final. If no output count was gathered, it
    /// falls back to the answer's length. TokensPerSecond may use the character estimate: 900 over
    /// 3000 ms gives 300.
    /// </summary>
    private ChatResult BuildFinalResult(Stopwatch sw, StreamStats stats,
        string reasoning, string answer, int promptLength)
    {
        sw.Stop();
        return new ChatResult
        {
            InputTokens = stats.InputTokens > 0 ? stats.InputTokens : promptLength,
            OutputTokens = stats.OutputTokens > 0 ? stats.OutputTokens : answer.Length,
            ReasoningTokens = stats.ReasoningTokens,
            AnswerTokens = stats.AnswerTokens,
            FirstTokenLatency = stats.FirstTokenLatency,
            TotalDuration = sw.Elapsed,
            TokensPerSecond = sw.ElapsedMilliseconds > 0 && stats.OutputTokens > 0
                ? stats.OutputTokens / (sw.ElapsedMilliseconds / 1000.0) : 0,
            Reasoning = reasoning,
            Answer = answer,
            FinishReason = stats.FinishReason
        };
    }

    /// <summary>
    /// Repeated calls do nothing. After disposal, requests fail on the disposed HttpClient.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _httpClient?.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Mutable totals for one streaming call. A new instance is made per call, so concurrent
    /// streams do not share counts. ReasoningTokens and AnswerTokens count characters.
    /// </summary>
    private class StreamStats
    {
        public bool FirstTokenReceived { get; set; }
        public int FirstTokenLatency { get; set; }
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int ReasoningTokens { get; set; }
        public int AnswerTokens { get; set; }
        public string? FinishReason { get; set; }
        /// <summary>
        /// ChatStreamAsync replaces this initial stopwatch with its own, so latency and total
        /// duration use one clock.
        /// </summary>
        public Stopwatch StartTime { get; set; } = Stopwatch.StartNew();
    }
}
