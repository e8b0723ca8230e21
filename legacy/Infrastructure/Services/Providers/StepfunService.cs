/*
 * Adapts the shared LLM service base to Stepfun's HTTP API, covering both speech transcription and
 * ordinary chat completion. Multimodal streaming looks for audio only: the first audio item found
 * is sent as a multipart upload to the transcription endpoint, and the result comes back as a
 * single answer chunk. Plain chat builds an OpenAI-style request through CreateHttpRequestAsync
 * and BuildMessages. The base class then parses replies through ExtractContentFromResponse for
 * whole responses or ProcessStreamLine for each server-sent event line. All JSON bodies use one
 * serializer option set that omits null members.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dorrinor.AI.Common.Constants;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;
using Dorrinor.AI.Infrastructure.Logging;

namespace Dorrinor.AI.Infrastructure.Services.Providers;

/// <summary>
/// Stepfun音频服务提供商
/// 支持音频转写和标准聊天API
/// </summary>
internal class StepfunService : Dorrinor.AI.Infrastructure.Services.Abstractions.BaseLLMService
{
    private const string RealtimeApiEndpoint = "wss://api.stepfun.com/ws/v1/realtime";

    /// <summary>
    /// Because nulls are skipped, a null stream_options in the chat request body leaves the key out
    /// of the JSON entirely rather than sending "stream_options": null.
    /// </summary>
    private static readonly JsonSerializerOptions StepfunJsonSerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public StepfunService(LLMProviderConfig config) : base(config)
    {
    }

    /// <summary>
    /// 使用音频转录API直接转录音频
    /// </summary>
    public async Task<string> TranscribeAudioAsync(byte[] audioData, string format)
    {
        // This path sends the audio base64 in a JSON body to _config.Url; with response_format
        // "text" the reply body is the transcript itself.
        var audioBase64 = Convert.ToBase64String(audioData);
        var requestData = new
        {
            file = audioBase64,
            model = _config.Name,
            response_format = "text"
        };

        var json = JsonSerializer.Serialize(requestData, StepfunJsonSerializerOptions);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var request = new HttpRequestMessage(HttpMethod.Post, _config.Url)
        {
            Content = content
        };

        if (!string.IsNullOrEmpty(_config.ApiKey))
        {
            request.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
        }

        using var response = await _httpClient.SendAsync(request);
        
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            // The log records the request body, including the full base64 audio, so the failing
            // payload can be inspected.
            Logger.Error($"StepfunService 转录请求失败: {response.StatusCode}");
            Logger.Error($"请求URL: {request.RequestUri}");
            Logger.Error($"请求体: {json}");
            Logger.Error($"错误响应: {errorContent}");
            throw new HttpRequestException($"Response status code does not indicate success: {response.StatusCode} ({response.ReasonPhrase}). Error: {errorContent}");
        }
        
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// 支持多模态流式聊天，仅处理音频输入
    /// </summary>
    public override async IAsyncEnumerable<StreamChunk> StreamMultimodalChatAsync(List<MultimodalMessage> messages, ChatOptions options)
    {
        // 检查是否有音频输入
        var audioContent = ExtractFirstAudioContent(messages);
        
        // When no audio is present anywhere in the messages, the stream ends without yielding
        // anything, so text-only multimodal input produces an empty result.
        if (audioContent != null)
        {
            yield return await GetTranscriptionResultAsync(audioContent);
            yield break;
        }
    }

    /// <summary>
    /// 获取音频转写结果
    /// </summary>
    private async Task<StreamChunk> GetTranscriptionResultAsync(AudioContent audioContent)
    {
        // A decode or HTTP failure is turned into an ordinary answer chunk carrying the error
        // text, so the stream never faults and the caller sees the failure as content.
        try
        {
            var srtContent = await TranscribeAudioToSrtAsync(audioContent);
            return new StreamChunk(srtContent, ChunkType.Answer);
        }
        catch (Exception ex)
        {
            Logger.Error($"StepfunService 音频转写失败: {ex.Message}");
            return new StreamChunk($"音频转写失败: {ex.Message}", ChunkType.Answer);
        }
    }

    /// <summary>
    /// 提取第一个音频内容
    /// </summary>
    private AudioContent? ExtractFirstAudioContent(List<MultimodalMessage> messages)
    {
        // Messages are scanned in order, and each message's content in order. Only the earliest
        // audio item is returned, and any later audio is ignored.
        foreach (var message in messages)
        {
            foreach (var content in message.Content)
            {
                if (content is AudioContent audio)
                {
                    return audio;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// 将音频转录为文本
    /// </summary>
    private async Task<string> TranscribeAudioToSrtAsync(AudioContent audioContent)
    {
        // Input audio arrives as base64 and is decoded to raw bytes here. Malformed base64 throws,
        // and GetTranscriptionResultAsync reports that as failure text.
        var audioBytes = Convert.FromBase64String(audioContent.InputAudio.Data);
        
        using var content = new MultipartFormDataContent();
        // The model name is fixed to "step-asr" here rather than taken from _config.Name, and the
        // endpoint on the next request is likewise fixed rather than read from configuration.
        content.Add(new StringContent("step-asr"), "model");
        content.Add(new StringContent("text"), "response_format");
        
        var audioFileContent = new ByteArrayContent(audioBytes);
        // The format string fills both the MIME type and the file name, e.g. "mp3" gives audio/mp3
        // and audio.mp3.
        audioFileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue($"audio/{audioContent.InputAudio.Format}");
        content.Add(audioFileContent, "file", $"audio.{audioContent.InputAudio.Format}");

        var request = new HttpRequestMessage(HttpMethod.Post, "https://api.stepfun.com/v1/audio/transcriptions")
        {
            Content = content
        };

        if (!string.IsNullOrEmpty(_config.ApiKey))
        {
            request.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
        }
        
        using var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            Logger.Error($"StepfunService 转写请求失败: {response.StatusCode}");
            Logger.Error($"错误响应: {errorContent}");
            throw new HttpRequestException($"音频转写请求失败: {response.StatusCode} ({response.ReasonPhrase}). 错误: {errorContent}");
        }
        
        // With response_format "text", the reply body is returned unparsed as the transcript.
        return await response.Content.ReadAsStringAsync();
    }

    protected override Task<HttpRequestMessage> CreateHttpRequestAsync(string prompt, string systemPrompt, bool useReasoningMode, bool stream, double temperature = 0.1, double topP = 0.1)
    {
        var requestData = new
        {
            model = _config.Name,
            messages = BuildMessages(prompt, systemPrompt, useReasoningMode),
            stream = stream,
            temperature = temperature,
            top_p = topP,
            stream_options = stream ? new { include_usage = true } : null
        };

        var json = JsonSerializer.Serialize(requestData, StepfunJsonSerializerOptions);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var request = new HttpRequestMessage(HttpMethod.Post, $"{_config.Url.TrimEnd('/')}/v1/chat/completions")
        {
            Content = content
        };

        if (!string.IsNullOrEmpty(_config.ApiKey))
        {
            request.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
        }

        // No asynchronous work is done, so an already completed task wraps the request.
        return Task.FromResult(request);
    }

    protected override string ExtractContentFromResponse(string responseContent)
    {
        var jsonResponse = JsonSerializer.Deserialize<JsonElement>(responseContent);
        // GetProperty throws when choices, message or content is missing, so an unexpected
        // response shape surfaces as an exception rather than empty text.
        var content = jsonResponse
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString();
        
        // A JSON null content maps to an empty string.
        return content ?? "";
    }

        protected override StreamChunk? ProcessStreamLine(string line, ref ChunkType currentState, bool useReasoningMode, ChatStats stats)
    {
        try
        {
            // Only server-sent event data lines carry payloads. Other lines, such as blank
            // keep-alives, yield no chunk.
            if (!line.StartsWith("data: "))
                return null;

            // Six is the length of the "data: " prefix.
            var jsonData = line.Substring(6); // 移除 "data: " 前缀
            // "[DONE]" marks the end of the stream and carries no JSON, so it returns null before
            // parsing is attempted.
            if (jsonData.Trim() == "[DONE]")
                return null;

            var chunk = JsonSerializer.Deserialize<JsonElement>(jsonData);
            
            if (chunk.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                var choice = choices[0];
                if (choice.TryGetProperty("delta", out var delta) && 
                    delta.TryGetProperty("content", out var content))
                {
                    var chunkText = content.GetString() ?? "";
                    // Empty deltas, such as a final usage-only event, are dropped before stats and
                    // state change, so they neither count toward stats nor move the chunk type.
                    if (!string.IsNullOrEmpty(chunkText))
                    {
                        Services.Abstractions.BaseLLMService.UpdateStats(stats, chunkText);
                        // currentState is passed by ref, so the answer or reasoning state chosen
                        // here carries over to the next line the base class processes.
                        currentState = UpdateChunkType(currentState, chunkText, useReasoningMode);
                        return new StreamChunk(chunkText, currentState);
                    }
                }
            }
        }
        catch (JsonException)
        {
            // 忽略JSON解析错误，可能是空行或注释
        }
        
        return null;
    }

    private object[] BuildMessages(string prompt, string? systemPrompt, bool useReasoningMode)
    {
        var messages = new List<object>();
        
        if (!string.IsNullOrEmpty(systemPrompt))
        {
            messages.Add(new
            {
                role = "system",
                content = systemPrompt
            });
        }
        
        // Outside reasoning mode, the base class's no-think prefix is prepended to the user
        // prompt. In reasoning mode the prompt is sent unchanged.
        var finalPrompt = useReasoningMode ? prompt : $"{GetNoThinkPrefix()}{prompt}";
        
        messages.Add(new
        {
            role = "user",
            content = finalPrompt
        });

        // The order is an optional system message followed by exactly one user message.
        return messages.ToArray();
    }
}
