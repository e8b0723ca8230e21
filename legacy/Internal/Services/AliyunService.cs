/*
 * Sends chat requests to an OpenAI-compatible chat completions endpoint and turns the streamed
 * server-sent-event lines into StreamChunk values. The multimodal path builds, sends and reads its
 * request entirely within StreamMultimodalChatAsync, yielding chunks as lines arrive. The text
 * path overrides the base class's hooks for building the request, reading a whole response and
 * turning one stream line into a chunk, and it hands statistics and chunk-type tracking to
 * inherited helpers. Both paths read the inherited _config for the model name, base URL and key.
 */
using System.Text;
using System.Text.Json;
using Dorrinor.AI.Core.Models;
using Dorrinor.AI.Internal.Policies;
using Dorrinor.AI.Models;
using Microsoft.Extensions.Configuration;

namespace Dorrinor.AI.Internal.Services;

internal class AliyunService : BaseLLMService
{
    private const string ApiChatEndpoint = "/compatible-mode/v1/chat/completions";

    public AliyunService(LLMProviderConfig config) : base(config)
    {
    }

    /// <summary>
    /// Drops null properties, so modalities and audio left null in ChatOptions are omitted from the
    /// multimodal payload rather than sent as JSON nulls.
    /// </summary>
    private static readonly JsonSerializerOptions AliyunJsonSerializerOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// 适配 阿里云 OpenAI 兼容的原生 multimodal API。
    /// 新实现严格遵循 messages 数组中的顺序，以支持音频优先的排序。
    /// </summary>
    public override async IAsyncEnumerable<StreamChunk> StreamMultimodalChatAsync(
        List<MultimodalMessage> messages,
        ChatOptions options)
    {
        // Reorders each message's parts in place, which changes the caller's objects. OrderBy is
        // stable, so parts of the same kind keep their relative order; for example [text, audio,
        // image] becomes [audio, image, text].
        foreach (MultimodalMessage message in messages)
        {
            message.Content = message.Content.OrderBy(c => c switch
            {
                AudioContent => 0,
                ImageUrlContent => 1,
                TextContent => 2,
                _ => 3
            }).ToList();
        }

        // Each part is mapped to an anonymous object in the wire shape: audio is wrapped as a data
        // URI with an empty media type, and unknown part kinds send only their type. include_usage
        // asks the server for a usage chunk at the end of the stream.
        var requestPayload = new
        {
            model = _config.Name,
            messages = messages.Select(m => new
            {
                role = m.Role,
                content = m.Content.Select<MultimodalContent, object>(c => c switch
                    {
                        TextContent t => new { type = t.Type, text = t.Text },
                        ImageUrlContent i => new { type = i.Type, image_url = new { url = i.ImageUrl.Url } },
                        AudioContent a => new { type = a.Type, input_audio = new { data = $"data:;base64,{a.InputAudio.Data}", format = a.InputAudio.Format } },
                        _ => new { type = c.Type }
                    }).ToList()
            }).ToList(),
            stream = true,
            stream_options = new { include_usage = true },
            modalities = options.Modalities,
            audio = options.Audio
        };
        
        var serializedPayload = JsonSerializer.Serialize(requestPayload, AliyunJsonSerializerOptions);
        var requestContent = new StringContent(serializedPayload, Encoding.UTF8, "application/json");

        using var request = new HttpRequestMessage(HttpMethod.Post, _config.Url.TrimEnd('/') + ApiChatEndpoint)
        {
            Content = requestContent
        };
        if (!string.IsNullOrEmpty(_config.ApiKey))
        {
            request.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
        }

        // ResponseHeadersRead returns once headers arrive, so the body can be read line by line
        // while it is still streaming.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, options.CancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The whole error body is read, then logged together with the URL and the full
            // serialized request, including any base64 audio, before the exception is thrown.
            var errorContent = await response.Content.ReadAsStringAsync();
            Logger.Error($"AliyunService 多模态请求失败: {response.StatusCode}");
            Logger.Error($"请求URL: {request.RequestUri}");
            Logger.Error($"请求体: {serializedPayload}");
            Logger.Error($"错误响应: {errorContent}");
            throw new HttpRequestException($"Response status code does not indicate success: {response.StatusCode} ({response.ReasonPhrase}). Error: {errorContent}");
        }

        await using var stream = await response.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(stream);

        // Cancellation between lines stops the loop quietly, and the consumer sees the stream end
        // early; one that lands during a read throws instead.
        string? line;
        while (!options.CancellationToken.IsCancellationRequested &&
               (line = await reader.ReadLineAsync(options.CancellationToken)) != null)
        {
            // Only SSE "data: " lines carry payloads; blank lines and other SSE fields are
            // skipped.
            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data: "))
            {
                continue;
            }

            // Six is the length of "data: ". A [DONE] marker ends the loop even if more lines
            // follow it.
            var jsonData = line.Substring(6);
            if (jsonData.Trim() == "[DONE]") break;

            // A null result from a line without usable content or with malformed JSON is skipped
            // and reading continues.
            var chunk = ProcessMultimodalStreamLine(jsonData);
            if (chunk != null)
            {
                yield return chunk;
            }
        }
    }

    /// <summary>
    /// Only the first choice's delta is read, and one chunk comes from each line in this priority:
    /// audio data, then audio transcript, then text content. A delta that carries both audio data
    /// and text yields only the audio chunk.
    /// </summary>
    private StreamChunk? ProcessMultimodalStreamLine(string jsonData)
    {
        try
        {
            var rootElement = JsonSerializer.Deserialize<JsonElement>(jsonData);
            if (!rootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
                return null;

            var firstChoice = choices[0];
            if (!firstChoice.TryGetProperty("delta", out var delta))
                return null;

            if (delta.TryGetProperty("audio", out var audioContent))
            {
                if (audioContent.TryGetProperty("data", out var audioData))
                {
                    var audioDataString = audioData.GetString();
                    if (!string.IsNullOrEmpty(audioDataString))
                        return new StreamChunk { AudioData = audioDataString, Type = ChunkType.Audio };
                }
                if (audioContent.TryGetProperty("transcript", out var transcript))
                {
                    // Transcript text of spoken output is reported as an Answer chunk, the same
                    // type as plain text content.
                    var audioText = transcript.GetString() ?? "";
                    if (!string.IsNullOrEmpty(audioText))
                        return new StreamChunk(audioText, ChunkType.Answer);
                }
            }

            if (delta.TryGetProperty("content", out var textContent))
            {
                var text = textContent.GetString() ?? "";
                if (!string.IsNullOrEmpty(text))
                    return new StreamChunk(text, ChunkType.Answer);
            }
            
            return null;
        }
        catch (JsonException ex)
        {
            // Malformed JSON is reported on the console and the line is treated as empty.
            Console.WriteLine($"Error processing stream line: {ex.Message}");
            return null;
        }
    }

    protected override Task<HttpRequestMessage> CreateHttpRequestAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        bool stream,
        double temperature = 0.1,
        double topP = 0.1)
    {
        // Serialized with default options, so when stream is false stream_options is written as
        // null instead of being left out.
        var payload = new
        {
            model = _config.Name,
            messages = BuildMessages(prompt, systemPrompt, useReasoningMode),
            stream = stream,
            temperature,
            top_p = topP,
            stream_options = stream ? new { include_usage = true } : null
        };

        var requestContent = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        // The request is returned undisposed, so disposing it is up to the caller.
        var request = new HttpRequestMessage(HttpMethod.Post, _config.Url.TrimEnd('/') + ApiChatEndpoint)
        {
            Content = requestContent
        };

        if (!string.IsNullOrEmpty(_config.ApiKey))
        {
            request.Headers.Add("Authorization", $"Bearer {_config.ApiKey}");
        }

        return Task.FromResult(request);
    }

    /// <summary>
    /// Reads choices[0].message.content of a non-streaming reply; a missing property or empty
    /// choices array throws, while a JSON null content gives "".
    /// </summary>
    protected override string ExtractContentFromResponse(string responseContent)
    {
        var root = JsonSerializer.Deserialize<JsonElement>(responseContent);
        var message = root.GetProperty("choices")[0].GetProperty("message").GetProperty("content");
        return message.GetString() ?? "";
    }

    /// <summary>
    /// Returns null for non-data lines, [DONE], empty content and malformed JSON, so the caller
    /// decides when reading stops. currentState is passed by ref so the type chosen for one line
    /// carries over to the next.
    /// </summary>
    protected override StreamChunk? ProcessStreamLine(string line, ref ChunkType currentState, bool useReasoningMode, ChatStats stats)
    {
        try
        {
            if (!line.StartsWith("data: "))
            {
                return null;
            }

            var jsonData = line.Substring(6);
            if (jsonData.Trim() == "[DONE]")
            {
                return null;
            }

            var root = JsonSerializer.Deserialize<JsonElement>(jsonData);
            if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                var firstChoice = choices[0];
                if (firstChoice.TryGetProperty("delta", out var delta) &&
                    delta.TryGetProperty("content", out var content))
                {
                    var text = content.GetString() ?? "";
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Stats are updated before the chunk type is worked out, so every
                        // non-empty piece is counted whatever type it ends up with.
                        UpdateStats(stats, text);
                        currentState = UpdateChunkType(currentState, text, useReasoningMode);
                        return new StreamChunk(text, currentState);
                    }
                }
            }

            root.TryGetProperty("usage", out _);
        }
        catch (JsonException)
        {
        }

        return null;
    }
    
    /// <summary>
    /// 辅助方法：根据配置组合最终的提示词
    /// </summary>
    private object[] BuildMessages(string prompt, string systemPrompt, bool useReasoningMode)
    {
        // A system message is added only when systemPrompt is non-empty, so the array holds either
        // one user message or a system message followed by a user message.
        var messages = new List<object>();

        if (!string.IsNullOrEmpty(systemPrompt))
        {
            messages.Add(new { role = "system", content = systemPrompt });
        }

        // With reasoning mode off, the prefix from GetNoThinkPrefix is put in front of the user's
        // text; with it on, the prompt is sent unchanged.
        string finalUserPrompt = useReasoningMode
            ? prompt
            : GetNoThinkPrefix() + prompt;

        messages.Add(new { role = "user", content = finalUserPrompt });

        return messages.ToArray();
    }
}
