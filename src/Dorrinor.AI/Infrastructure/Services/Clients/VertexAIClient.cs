/*
 * Sends chat prompts to Vertex AI's Gemini generateContent endpoints, either as one JSON reply or
 * as a server-sent-event stream, and returns a single ChatResult with reasoning text, answer text,
 * token counts and timings. Both public methods go through BuildHttpRequestAsync, which loads the
 * service-account credential once under a semaphore, asks it for a bearer token, builds the model
 * URL and serialises the body made by BuildRequestBody. The whole reply, or each SSE data line,
 * goes to ParseResponse, which splits thought parts from answer parts and writes finish reason and
 * usage into one StreamStats per request. BuildFinalResult then stops the stopwatch and falls back
 * to character counts where usage is missing. Errors other than DorrinorAIException are wrapped in
 * one, and the response is disposed in a finally block.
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
using Google.Apis.Auth.OAuth2;

namespace Dorrinor.AI.Infrastructure.Services.Clients;

/// <summary>
/// Google Vertex AI 客户端（Gemini generateContent 协议）
/// </summary>
/// <remarks>
/// 认证：服务账号密钥文件（Descriptor.ServiceAccountKeyPath）→ OAuth2 Bearer Token；
/// 项目 ID 取自密钥文件的 project_id。
/// 端点：Descriptor.Url（已设置时）或 LLModel.Providers["VertexAI"].DefaultUri（替换 {region}）。
/// </remarks>
internal sealed class VertexAIClient : ModelClientBase, IDisposable
{
    /// <summary>
    /// Scope passed to CreateScoped so the service-account token is issued for Google Cloud APIs,
    /// which include Vertex AI.
    /// </summary>
    private const string CloudPlatformScope = "https://www.googleapis.com/auth/cloud-platform";
    /// <summary>
    /// Sent as maxOutputTokens in every request; no method parameter changes it.
    /// </summary>
    private const int DefaultMaxTokens = 8192; // 默认最大输出长度
    /// <summary>
    /// Ten minutes, so long non-streaming generations are not cut off by HttpClient's 100-second
    /// default.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Owned by this instance and released in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Lets only one caller read the key file; together with the null checks on _credential it
    /// forms a double-checked lazy load in GetCredentialAsync.
    /// </summary>
    private readonly SemaphoreSlim _credentialLock = new(1, 1);
    /// <summary>
    /// Null until the first request loads it; after that, every request takes its token from this
    /// same credential.
    /// </summary>
    private GoogleCredential? _credential;
    /// <summary>
    /// Set from the key file's project_id just before _credential; stays empty when the key has no
    /// project_id, which leaves an empty projects segment in the URL.
    /// </summary>
    private string _projectId = string.Empty;
    private bool _disposed;

    public VertexAIClient(ModelDescriptor descriptor) : base(descriptor)
    {
        _httpClient = new HttpClient { Timeout = DefaultTimeout };
    }

    /// <summary>
    /// 非流式聊天 - generateContent
    /// </summary>
    public override async Task<ChatResult> ChatAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        ThinkingLevel? thinkingLevel = null)
    {
        // Started before the request is built, so latency and total duration include credential
        // loading and token retrieval.
        var sw = Stopwatch.StartNew();
        // Declared outside the try so the finally block can dispose it whether sending, the status
        // check or parsing throws.
        HttpResponseMessage? response = null;

        try
        {
            // This path takes no cancellation token, so credential loading, token retrieval and
            // sending cannot be cancelled.
            using var request = await BuildHttpRequestAsync(prompt, systemPrompt, useReasoningMode, stream: false, temperature, topP, thinkingLevel, CancellationToken.None).ConfigureAwait(false);
            response = await _httpClient.SendAsync(request).ConfigureAwait(false);

            // For a non-2xx status the error body is read into the exception; the
            // DorrinorAIException catch below rethrows it without wrapping.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"Vertex AI API 请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                throw new DorrinorAIException($"Vertex AI API 返回错误: {response.StatusCode} - {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Logger.Info($"Vertex AI 非流式响应接收完成，耗时: {sw.ElapsedMilliseconds}ms");

            var stats = new StreamStats();
            // The body is one complete GenerateContentResponse, so ParseResponse runs once and no
            // chunk callback is passed.
            var (reasoning, answer) = ParseResponse(JsonSerializer.Deserialize<JsonElement>(responseContent), stats, null);
            // Nothing arrives before the full body here, so first-token latency is the time until
            // the body was read and parsed.
            stats.FirstTokenLatency = (int)sw.ElapsedMilliseconds;
            // The prompt's character count is passed only as a fallback for input tokens when the
            // reply has no usageMetadata.
            return BuildFinalResult(sw, stats, reasoning, answer, prompt.Length);
        }
        catch (DorrinorAIException)
        {
            // Rethrown as is, so errors already wrapped (status errors, a missing key path) are
            // not wrapped twice.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"Vertex AI ChatAsync 调用失败: {ex.Message}", ex);
            // Any other failure, such as a network error, a timeout or invalid JSON, becomes a
            // DorrinorAIException with the original as inner exception.
            throw new DorrinorAIException($"Vertex AI 调用失败: {ex.Message}", ex);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// 流式聊天 - streamGenerateContent?alt=sse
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
        // The result is built inside the try but yielded after it, because C# does not allow yield
        // return inside a try block that has a catch clause.
        ChatResult? finalResult = null;

        try
        {
            var stats = new StreamStats();
            using var request = await BuildHttpRequestAsync(prompt, systemPrompt, useReasoningMode, stream: true, temperature, topP, thinkingLevel, cancellationToken).ConfigureAwait(false);
            // ResponseHeadersRead makes SendAsync return once the headers arrive, so the body can
            // be read line by line while the server is still sending it.
            response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Error($"Vertex AI API 流式请求失败: {response.StatusCode}");
                Logger.Error($"错误响应: {errorContent}");
                throw new DorrinorAIException($"Vertex AI API 返回错误: {response.StatusCode} - {errorContent}");
            }

            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // Decoded as UTF-8 with byte-order-mark detection off and a 1024-byte buffer;
            // leaveOpen is false, so disposing the reader also closes the stream.
            using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, false);
            var reasoningBuilder = new StringBuilder();
            var answerBuilder = new StringBuilder();

            string? line;
            // When the token is already cancelled before a read, the loop ends quietly and a
            // result is still built from the text received so far; when a read itself is
            // cancelled, ReadLineAsync throws and the exception is wrapped below.
            while (!cancellationToken.IsCancellationRequested &&
                   (line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
            {
                // 只处理 SSE 的 data 行
                if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data: ")) continue;

                // Latency is taken at the first data line, before it is parsed, even if that line
                // carries no text.
                if (!stats.FirstTokenReceived)
                {
                    stats.FirstTokenLatency = (int)sw.ElapsedMilliseconds;
                    stats.FirstTokenReceived = true;
                }

                try
                {
                    // Substring(6) drops the "data: " prefix. Each event is a complete response
                    // object whose text parts are appended here and also passed to onTokenReceived
                    // as they are parsed.
                    var (reasoning, answer) = ParseResponse(JsonSerializer.Deserialize<JsonElement>(line.Substring(6).Trim()), stats, onTokenReceived);
                    reasoningBuilder.Append(reasoning);
                    answerBuilder.Append(answer);
                }
                catch (JsonException jsonEx)
                {
                    // A malformed event is logged and skipped, so one bad line does not end the
                    // stream.
                    Logger.Error($"Vertex AI 流式数据解析失败: {jsonEx.Message}");
                }
            }

            // Only this one ChatResult is yielded, after the stream ends; callers see partial text
            // only through onTokenReceived.
            finalResult = BuildFinalResult(sw, stats, reasoningBuilder.ToString(), answerBuilder.ToString(), prompt.Length);
            Logger.Info($"Vertex AI 流式响应完成，总耗时: {sw.ElapsedMilliseconds}ms");
        }
        catch (DorrinorAIException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"Vertex AI ChatStreamAsync 调用失败: {ex.Message}", ex);
            throw new DorrinorAIException($"Vertex AI 流式调用失败: {ex.Message}", ex);
        }
        finally
        {
            response?.Dispose();
        }

        if (finalResult != null)
        {
            yield return finalResult;
        }
    }

    /// <summary>
    /// 构建 HTTP 请求（含 OAuth2 Bearer Token）
    /// </summary>
    private async Task<HttpRequestMessage> BuildHttpRequestAsync(
        string prompt,
        string? systemPrompt,
        bool useReasoningMode,
        bool stream,
        double temperature,
        double topP,
        ThinkingLevel? thinkingLevel,
        CancellationToken cancellationToken)
    {
        // Must run before the URL is built, because the first call is what fills _projectId.
        var credential = await GetCredentialAsync(cancellationToken).ConfigureAwait(false);
        // An access token is asked for on every request, so each request carries a token obtained
        // at the time it was built.
        var accessToken = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        // A null region becomes an empty string, giving an empty locations segment and an empty
        // {region} substitution.
        var region = Descriptor.Region ?? string.Empty;
        // A set Descriptor.Url takes precedence; otherwise the provider's default URI has {region}
        // filled in. Example: region us-central1, project p, model m, non-streaming gives
        // {base}/v1/projects/p/locations/us-central1/publishers/google/models/m:generateContent.
        var baseUrl = !string.IsNullOrWhiteSpace(Descriptor.Url)
            ? Descriptor.Url
            : LLModel.Providers["VertexAI"].DefaultUri.Replace("{region}", region);
        // alt=sse asks for server-sent events, the "data: " lines that ChatStreamAsync reads.
        var method = stream ? "streamGenerateContent?alt=sse" : "generateContent";
        var url = $"{baseUrl.TrimEnd('/')}/v1/projects/{_projectId}/locations/{region}/publishers/google/models/{Descriptor.Name}:{method}";

        var requestBody = BuildRequestBody(prompt, systemPrompt, useReasoningMode, temperature, topP, thinkingLevel);
        Logger.Info($"Vertex AI 请求: {Descriptor.Name}, 推理模式: {useReasoningMode}, 推理级别: {thinkingLevel}, 流式: {stream}");

        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    /// <summary>
    /// 加载服务账号凭据（首次调用时），项目 ID 取自密钥文件
    /// </summary>
    private async Task<GoogleCredential> GetCredentialAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock once loaded; the second null check inside the lock covers
        // callers that got past this check at the same time.
        if (_credential != null) return _credential;

        var keyPath = Descriptor.ServiceAccountKeyPath;
        // Checked before the lock is taken, so a missing path throws on every call without
        // anything being loaded.
        if (string.IsNullOrWhiteSpace(keyPath))
        {
            throw new DorrinorAIException($"Vertex AI 模型 {Descriptor.DisplayName} 未配置服务账号密钥文件路径（ServiceAccountKeyPath）");
        }

        // If cancellation happens while waiting, WaitAsync throws before the try, so the finally
        // does not release a lock that was never taken.
        await _credentialLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_credential == null)
            {
                // The key file is read twice: once here as JSON for project_id, and again by
                // CredentialFactory.FromFile.
                using var keyDocument = JsonDocument.Parse(await File.ReadAllTextAsync(keyPath, cancellationToken).ConfigureAwait(false));
                // A missing or null project_id leaves an empty project ID instead of failing.
                _projectId = keyDocument.RootElement.TryGetProperty("project_id", out var projectId)
                    ? projectId.GetString() ?? string.Empty
                    : string.Empty;
                // Assigned after _projectId; if FromFile throws, _credential stays null and the
                // next request tries to load it again.
                _credential = CredentialFactory
                    .FromFile(keyPath, JsonCredentialParameters.ServiceAccountCredentialType)
                    .CreateScoped(CloudPlatformScope);
                Logger.Info($"Vertex AI 服务账号凭据已加载，项目: {_projectId}");
            }
            return _credential;
        }
        finally
        {
            _credentialLock.Release();
        }
    }

    /// <summary>
    /// 构建 generateContent 请求体
    /// </summary>
    private static Dictionary<string, object> BuildRequestBody(
        string prompt,
        string? systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        ThinkingLevel? thinkingLevel)
    {
        var parts = new List<object>();

        // 多模态消息：{type:"text"} → text，{type:"image_url"} 的 data URL → inlineData
        if (prompt.StartsWith("__MULTIMODAL__"))
        {
            // The text after the marker must be a JSON array of content blocks; invalid JSON
            // throws, and the callers wrap the exception. Blocks of other types, or without a
            // type, are dropped.
            var blocks = JsonSerializer.Deserialize<List<JsonElement>>(prompt.Substring("__MULTIMODAL__".Length))!;
            foreach (var block in blocks)
            {
                var type = block.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
                if (type == "text")
                {
                    parts.Add(new { text = block.GetProperty("text").GetString() });
                }
                else if (type == "image_url")
                {
                    // data:<mime>;base64,<data>
                    var dataUrl = block.GetProperty("image_url").GetProperty("url").GetString() ?? string.Empty;
                    // Example: data:image/png;base64,AAAA gives mimeType image/png and data AAAA.
                    // A URL without ";base64," gives -1 here, and the Substring calls then throw
                    // ArgumentOutOfRangeException.
                    var separator = dataUrl.IndexOf(";base64,", StringComparison.Ordinal);
                    parts.Add(new
                    {
                        inlineData = new
                        {
                            mimeType = dataUrl.Substring("data:".Length, separator - "data:".Length),
                            data = dataUrl.Substring(separator + ";base64,".Length)
                        }
                    });
                }
            }
        }
        else
        {
            // A plain prompt is sent as one text part.
            parts.Add(new { text = prompt });
        }

        var generationConfig = new Dictionary<string, object>
        {
            ["temperature"] = temperature,
            ["topP"] = topP,
            ["maxOutputTokens"] = DefaultMaxTokens
        };

        // 推理配置：includeThoughts 返回思考内容；thinkingLevel 仅 Gemini 支持
        if (useReasoningMode || thinkingLevel != null)
        {
            // includeThoughts follows useReasoningMode, so a thinking level without reasoning mode
            // sets the level but does not ask for thought text.
            var thinkingConfig = new Dictionary<string, object> { ["includeThoughts"] = useReasoningMode };
            if (thinkingLevel != null)
            {
                // Sent as the enum member's name in upper case.
                thinkingConfig["thinkingLevel"] = thinkingLevel.Value.ToString().ToUpperInvariant();
            }
            generationConfig["thinkingConfig"] = thinkingConfig;
        }

        // Always a single user turn; no earlier conversation is included.
        var body = new Dictionary<string, object>
        {
            ["contents"] = new[] { new { role = "user", parts } },
            ["generationConfig"] = generationConfig
        };

        // A null or empty system prompt leaves out systemInstruction entirely.
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            body["systemInstruction"] = new { parts = new[] { new { text = systemPrompt } } };
        }

        return body;
    }

    /// <summary>
    /// 解析一个 GenerateContentResponse：thought 为 true 的 part 为推理内容，其余为回答
    /// </summary>
    private static (string reasoning, string answer) ParseResponse(JsonElement root, StreamStats stats, Action<StreamChunk>? onTokenReceived)
    {
        var reasoning = new StringBuilder();
        var answer = new StringBuilder();

        // Only the first candidate is read; a response without candidates yields empty text but
        // can still set usage below.
        if (root.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
        {
            var candidate = candidates[0];
            if (candidate.TryGetProperty("finishReason", out var finishReason) && finishReason.ValueKind == JsonValueKind.String)
            {
                // Lower-cased, for example STOP becomes stop; in a stream, each chunk that carries
                // a finish reason overwrites the previous one.
                stats.FinishReason = finishReason.GetString()?.ToLowerInvariant();
            }

            if (candidate.TryGetProperty("content", out var content) && content.TryGetProperty("parts", out var parts))
            {
                foreach (var part in parts.EnumerateArray())
                {
                    var text = part.TryGetProperty("text", out var textElement) ? textElement.GetString() : null;
                    // Parts without text, such as inline data, or with empty text are skipped and
                    // never reach the callback.
                    if (string.IsNullOrEmpty(text)) continue;

                    // Only a JSON true marks a thought; a missing or non-boolean thought field
                    // counts as answer.
                    var isThought = part.TryGetProperty("thought", out var thought) && thought.ValueKind == JsonValueKind.True;
                    (isThought ? reasoning : answer).Append(text);
                    onTokenReceived?.Invoke(new StreamChunk(text, isThought ? ChunkType.Reasoning : ChunkType.Answer));
                }
            }
        }

        // usageMetadata：promptTokenCount / candidatesTokenCount / thoughtsTokenCount
        if (root.TryGetProperty("usageMetadata", out var usage))
        {
            // Each field present overwrites the stats instead of adding to them, so in a stream
            // the counts come from the last chunk that carries them.
            if (usage.TryGetProperty("promptTokenCount", out var pt)) stats.InputTokens = pt.GetInt32();
            if (usage.TryGetProperty("candidatesTokenCount", out var ct)) stats.AnswerTokens = ct.GetInt32();
            if (usage.TryGetProperty("thoughtsTokenCount", out var tt)) stats.ReasoningTokens = tt.GetInt32();
        }

        return (reasoning.ToString(), answer.ToString());
    }

    /// <summary>
    /// 构建最终结果
    /// </summary>
    private static ChatResult BuildFinalResult(Stopwatch sw, StreamStats stats, string reasoning, string answer, int promptLength)
    {
        // Stopping here fixes TotalDuration and the rate below.
        sw.Stop();
        var outputTokens = stats.AnswerTokens + stats.ReasoningTokens;

        return new ChatResult
        {
            InputTokens = stats.InputTokens > 0 ? stats.InputTokens : promptLength,
            OutputTokens = outputTokens > 0 ? outputTokens : reasoning.Length + answer.Length,
            ReasoningTokens = stats.ReasoningTokens,
            AnswerTokens = stats.AnswerTokens,
            FirstTokenLatency = stats.FirstTokenLatency,
            TotalDuration = sw.Elapsed,
            TokensPerSecond = sw.ElapsedMilliseconds > 0 && outputTokens > 0
                ? outputTokens / (sw.ElapsedMilliseconds / 1000.0)
                : 0,
            Reasoning = reasoning,
            Answer = answer,
            FinishReason = stats.FinishReason
        };
    }

    public void Dispose()
    {
        // Makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _httpClient?.Dispose();
        _credentialLock.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// 响应统计
    /// </summary>
    private class StreamStats
    {
        public bool FirstTokenReceived { get; set; }
        public int FirstTokenLatency { get; set; }
        public int InputTokens { get; set; }
        public int ReasoningTokens { get; set; }
        public int AnswerTokens { get; set; }
        public string? FinishReason { get; set; }
    }
}
