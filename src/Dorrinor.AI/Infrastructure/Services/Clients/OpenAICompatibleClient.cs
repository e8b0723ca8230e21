/*
 * Sends chat prompts as a JSON POST to the OpenAI-style endpoint in the model descriptor, then
 * either waits for the whole reply or reads a server-sent event stream line by line. Both paths
 * build the same request through BuildHttpRequest and BuildRequestBody; only the stream flag
 * differs. The non-streaming path parses one JSON body and splits out text between think tags. The
 * streaming path tracks a reasoning or answer state across deltas, sums counts in a per-call
 * StreamStats, and yields one ChatResult after the stream ends. Token counts fall back to
 * character lengths when the server reports none.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services.Clients;

/// <summary>
/// OpenAI 兼容客户端
/// 用于支持 vLLM、ModelScope 等提供 OpenAI 兼容 API 的服务
/// </summary>
internal sealed class OpenAICompatibleClient : ModelClientBase, IDisposable
{
    /// <summary>
    /// One client per instance, reused by every call and released only in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// With the default completion option this bounds the whole non-streaming exchange, body
    /// included.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Fixed cap sent as max_tokens on every request, whatever the caller passes.
    /// </summary>
    private const int DefaultMaxTokens = 8192;
    /// <summary>
    /// Makes a second Dispose call do nothing.
    /// </summary>
    private bool _disposed;

    public OpenAICompatibleClient(ModelDescriptor descriptor) : base(descriptor)
    {
        _httpClient = new HttpClient { Timeout = DefaultTimeout };
    }

    /// <summary>
    /// 非流式对话（原版调用 API，返回完整结果）
    /// </summary>
    public override async Task<ChatResult> ChatAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        ThinkingLevel? thinkingLevel = null)
    {
        // Started before sending, so latency and duration include network time and parsing.
        var sw = Stopwatch.StartNew();
        // Declared outside the try so finally can dispose it on success and on every throw.
        HttpResponseMessage? response = null;
        
        try
        {
            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, false, temperature, topP);
            response = await _httpClient.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // The error body is read only to put it in the log and the exception message.
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"OpenAI 兼容 API 请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                throw new DorrinorAIException($"OpenAI 兼容 API 返回错误: {response.StatusCode} - {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Logger.Info($"OpenAI 兼容 API 非流式响应接收完成，耗时: {sw.ElapsedMilliseconds}ms");
            
            // The prompt's character count is the fallback input token count when usage is
            // missing.
            return ParseNonStreamResponse(responseContent, sw, prompt.Length);
        }
        catch (DorrinorAIException)
        {
            // Own exceptions, including format errors from ParseNonStreamResponse, pass through
            // without being wrapped twice.
            throw;
        }
        catch (Exception ex)
        {
            // Catches transport failures, timeouts and KeyNotFoundException from GetProperty when
            // message or content is absent.
            Logger.Error($"OpenAI 兼容 API ChatAsync 调用失败: {ex.Message}", ex);
            throw new DorrinorAIException($"OpenAI 兼容 API 调用失败: {ex.Message}", ex);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// 流式对话（SSE 流式读取，支持取消）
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
        var sw = Stopwatch.StartNew();
        HttpResponseMessage? response = null;

        // The try has only a finally because C# forbids yield return inside a try with a catch, so
        // errors other than a bad status reach the caller unwrapped.
        try
        {
            // Shares the call's stopwatch so first-token latency and total duration have the same
            // start.
            var stats = new StreamStats { StartTime = sw };

            using var request = BuildHttpRequest(prompt, systemPrompt, useReasoningMode, true, temperature, topP);
            // ResponseHeadersRead returns once headers arrive, letting the body be read as it
            // streams.
            response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"OpenAI 兼容 API 流式请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                throw new DorrinorAIException($"OpenAI 兼容 API 返回错误: {response.StatusCode} - {errorContent}");
            }

            var (reasoningText, answerText) = await ProcessStreamResponseAsync(
                response, stats, onTokenReceived, cancellationToken).ConfigureAwait(false);
            // Chunks reach the caller only through onTokenReceived; the sequence itself yields
            // exactly one result, after the stream ends or cancellation stops reading.
            yield return BuildFinalResult(sw, stats, reasoningText, answerText, prompt.Length);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// 构建 HTTP 请求
    /// </summary>
    private HttpRequestMessage BuildHttpRequest(
        string prompt, string systemPrompt,
        bool useReasoningMode, bool stream,
        double temperature, double topP)
    {
        var requestBody = BuildRequestBody(prompt, systemPrompt, useReasoningMode, stream, temperature, topP);
        var jsonContent = JsonSerializer.Serialize(requestBody);
        Logger.Info($"OpenAI 兼容 API 请求: {Descriptor.Name}, 推理模式: {useReasoningMode}, 流式: {stream}");

        var request = new HttpRequestMessage(HttpMethod.Post, Descriptor.Url)
        {
            Content = new StringContent(jsonContent, Encoding.UTF8, "application/json")
        };

        // With an empty key no Authorization header is sent.
        if (!string.IsNullOrEmpty(Descriptor.ApiKey))
        {
            request.Headers.Add("Authorization", $"Bearer {Descriptor.ApiKey}");
        }
        
        return request;
    }

    /// <summary>
    /// 构建请求体
    /// </summary>
    private object BuildRequestBody(
        string prompt, string systemPrompt,
        bool useReasoningMode, bool stream,
        double temperature, double topP)
    {
        var messages = new List<object>();

        // An empty system prompt adds no system message.
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            messages.Add(new { role = "system", content = systemPrompt });
        }

        // A prompt starting with this 14-character marker carries a JSON array of content parts;
        // malformed JSON after it throws JsonException here.
        if (prompt.StartsWith("__MULTIMODAL__"))
        {
            var jsonStr = prompt.Substring(14);
            var parts = JsonSerializer.Deserialize<List<JsonElement>>(jsonStr);
            messages.Add(new { role = "user", content = parts });
        }
        else
        {
            messages.Add(new { role = "user", content = prompt });
        }

        // A dictionary keeps the wire names exactly as written, such as top_p and max_tokens.
        return new Dictionary<string, object>
        {
            ["model"] = Descriptor.Name,
            ["messages"] = messages,
            ["stream"] = stream,
            ["temperature"] = temperature,
            ["top_p"] = topP,
            ["max_tokens"] = DefaultMaxTokens
        };
    }

    /// <summary>
    /// 解析非流式响应
    /// </summary>
    private ChatResult ParseNonStreamResponse(string responseContent, Stopwatch sw, int promptLength)
    {
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(responseContent);
            
            string content;
            int inputTokens, outputTokens;
            string? finishReason = null;
            
            // Only the first choice is read.
            if (root.TryGetProperty("choices", out var choicesElement) && 
                choicesElement.GetArrayLength() > 0)
            {
                var firstChoice = choicesElement[0];
                // A null or missing finish_reason leaves null, which becomes "stop" below.
                if (firstChoice.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String)
                    finishReason = fr.GetString();
                
                var message = firstChoice.GetProperty("message");
                // Null content becomes empty; a missing message or content throws
                // KeyNotFoundException, which this method's JsonException handler does not catch.
                content = message.GetProperty("content").GetString() ?? string.Empty;
                
                if (root.TryGetProperty("usage", out var usage))
                {
                    // Each count falls back separately to characters, so usage with only
                    // prompt_tokens 12 and a 300-character reply gives 12 input and 300 output.
                    inputTokens = usage.TryGetProperty("prompt_tokens", out var pt) ? pt.GetInt32() : promptLength;
                    outputTokens = usage.TryGetProperty("completion_tokens", out var ct) ? ct.GetInt32() : content.Length;
                }
                else
                {
                    inputTokens = promptLength;
                    outputTokens = content.Length;
                }
            }
            else
            {
                // Not a JsonException, so it skips the handler below and is rethrown as is by
                // ChatAsync.
                throw new DorrinorAIException("响应格式错误: 不是标准 OpenAI 格式");
            }

            // Reasoning and answer counts below are character lengths of these split strings, not
            // server tokens.
            var (reasoningText, answerText) = ExtractThinkContent(content);

            return new ChatResult
            {
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                ReasoningTokens = reasoningText.Length,
                AnswerTokens = answerText.Length,
                FirstTokenLatency = (int)sw.ElapsedMilliseconds,
                TotalDuration = sw.Elapsed,
                TokensPerSecond = sw.ElapsedMilliseconds > 0 && outputTokens > 0
                    ? outputTokens / (sw.ElapsedMilliseconds / 1000.0)
                    : 0,
                Reasoning = reasoningText,
                Answer = answerText,
                FinishReason = finishReason ?? "stop"
            };
        }
        catch (JsonException ex)
        {
            Logger.Error($"响应解析失败: {ex.Message}");
            throw new DorrinorAIException($"响应解析失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 处理流式响应
    /// </summary>
    private async Task<(string Reasoning, string Answer)> ProcessStreamResponseAsync(
        HttpResponseMessage response,
        StreamStats stats,
        Action<StreamChunk>? onTokenReceived,
        CancellationToken cancellationToken)
    {
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Reads as UTF-8 with no byte-order-mark detection and a 1024-character buffer, and closes
        // the stream with the reader.
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, false);
        
        var reasoningBuilder = new StringBuilder();
        var answerBuilder = new StringBuilder();
        // Text before any think tag counts as answer.
        var currentState = ChunkType.Answer;

        string? line;
        // A cancellation seen at the loop head returns the partial text normally; one during
        // ReadLineAsync throws OperationCanceledException instead.
        while (!cancellationToken.IsCancellationRequested &&
               (line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
        {
            // Blank lines only separate events.
            if (string.IsNullOrWhiteSpace(line)) continue;

            var chunk = ProcessStreamLine(line, stats, ref currentState);
            if (chunk == null) continue;

            // The callback gets the raw token, tag text included, before it is appended.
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

        return (reasoningBuilder.ToString(), answerBuilder.ToString());
    }

    /// <summary>
    /// 处理单行流式数据
    /// </summary>
    private StreamChunk? ProcessStreamLine(string line, StreamStats stats, ref ChunkType currentState)
    {
        // Only lines with the exact "data: " prefix carry payloads; other event fields are
        // ignored.
        if (!line.StartsWith("data: ")) return null;
        
        var data = line.Substring(6).Trim();
        // The end sentinel yields nothing; the loop still runs until the server closes the stream.
        if (data == "[DONE]") return null;

        try
        {
            var chunkData = JsonSerializer.Deserialize<JsonElement>(data);
            
            if (!chunkData.TryGetProperty("choices", out var choicesElement) || 
                choicesElement.GetArrayLength() == 0)
                return null;

            var firstChoice = choicesElement[0];
            // Recorded even from chunks without content; the last string value wins.
            if (firstChoice.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String)
                stats.FinishReason = fr.GetString();
            if (!firstChoice.TryGetProperty("delta", out var deltaElement)) return null;

            // Latency is fixed at the first chunk with a delta, even when that delta has no text.
            if (!stats.FirstTokenReceived)
            {
                stats.FirstTokenLatency = (int)stats.StartTime.ElapsedMilliseconds;
                stats.FirstTokenReceived = true;
            }

            if (deltaElement.TryGetProperty("content", out var contentElement))
            {
                var token = contentElement.GetString();
                if (!string.IsNullOrEmpty(token))
                {
                    // The state switches on the token holding the tag, so a "<think>" token counts
                    // as reasoning and a "</think>" token as answer.
                    currentState = UpdateChunkType(currentState, token);
                    var tokenLength = token.Length;
                    // Counts characters, not tokens: a token "Hello" adds 5.
                    stats.OutputTokens += tokenLength;

                    if (currentState == ChunkType.Reasoning)
                        stats.ReasoningTokens += tokenLength;
                    else
                        stats.AnswerTokens += tokenLength;

                    return new StreamChunk(token, currentState);
                }
            }
        }
        catch (JsonException ex)
        {
            // A malformed line is logged and skipped without ending the stream.
            Logger.Error($"OpenAI 兼容 API 流式数据解析失败: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// 更新 ChunkType（检测 <think> 和 </think> 标签）
    /// </summary>
    private ChunkType UpdateChunkType(ChunkType currentState, string token)
    {
        // The opening tag is checked first, so a token "<think>x</think>" switches to Reasoning.
        if (token.Contains("<think>"))
            return ChunkType.Reasoning;
        if (token.Contains("</think>"))
            return ChunkType.Answer;
        return currentState;
    }

    /// <summary>
    /// 构建流式对话最终结果
    /// </summary>
    private ChatResult BuildFinalResult(
        Stopwatch sw, StreamStats stats,
        string reasoning, string answer, int promptLength)
    {
        // Stopping here fixes the duration and rate at the end of the stream.
        sw.Stop();
        
        // Tags are stripped from the text, but the counts in stats still include the tag
        // characters.
        reasoning = CleanThinkTags(reasoning);
        answer = CleanThinkTags(answer);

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
    /// 提取 <think>...</think> 标签中的内容
    /// </summary>
    private (string Think, string Content) ExtractThinkContent(string content)
    {
        if (string.IsNullOrEmpty(content))
            return (string.Empty, string.Empty);

        var startTag = "<think>";
        var endTag = "</think>";

        // Only the first occurrence of each tag is used.
        var startIndex = content.IndexOf(startTag, StringComparison.Ordinal);
        var endIndex = content.IndexOf(endTag, StringComparison.Ordinal);

        // A missing tag or a closing tag before the opening one leaves all text as answer.
        if (startIndex == -1 || endIndex == -1 || endIndex <= startIndex)
        {
            return (string.Empty, content.Trim());
        }

        var think = content[(startIndex + startTag.Length)..endIndex].Trim();
        // Text before the opening tag is dropped: "a<think>plan</think> Hi" gives ("plan", "Hi").
        var remaining = content[(endIndex + endTag.Length)..].Trim();

        return (think, remaining);
    }

    /// <summary>
    /// 清理 <think> 标签
    /// </summary>
    private string CleanThinkTags(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Removes every tag but keeps the text between them.
        return text.Replace("<think>", string.Empty)
                   .Replace("</think>", string.Empty)
                   .Trim();
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _httpClient?.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// 流式统计信息
    /// </summary>
    private class StreamStats
    {
        /// <summary>
        /// Set by the first delta so the latency is recorded once.
        /// </summary>
        public bool FirstTokenReceived { get; set; }
        public int FirstTokenLatency { get; set; }
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int ReasoningTokens { get; set; }
        public int AnswerTokens { get; set; }
        public string? FinishReason { get; set; }
        /// <summary>
        /// Replaced in ChatStreamAsync with the call's own stopwatch.
        /// </summary>
        public Stopwatch StartTime { get; set; } = Stopwatch.StartNew();
    }
}
