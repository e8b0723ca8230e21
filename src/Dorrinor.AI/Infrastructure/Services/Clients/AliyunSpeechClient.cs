/*
 * Transcribes a local audio or video file through the DashScope multimodal generation endpoint.
 * TranscribeAsync checks the path, the extension and the size, then reads the whole file into a
 * base64 data URL typed by GetMimeType. It posts that data URL as the user message of a JSON chat
 * request and hands the response body to ParseResponse, which extracts the first choice's first
 * text. Each instance creates its own HttpClient with a five-minute timeout, and Dispose releases
 * it.
 */
namespace Dorrinor.AI.Infrastructure.Services.Clients;

using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Models.Configuration;

/// <summary>
/// 阿里云语音识别客户端 (使用 DashScope API)
/// 支持 mp3, wav, m4a 等音频格式
/// </summary>
internal sealed class AliyunSpeechClient : ISpeechRecognitionClient
{
    /// <summary>
    /// Extensions are matched ignoring case, so "clip.MP3" passes, and every entry here has its own
    /// arm in GetMimeType. A path with no extension gives an empty string from Path.GetExtension
    /// and is rejected.
    /// </summary>
    private static readonly HashSet<string> SupportedFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".aac", ".amr", ".avi", ".aiff", ".flac", ".flv",
        ".m4a", ".mkv", ".mp3", ".mp4", ".mpeg", ".ogg", ".opus",
        ".wav", ".webm", ".wma", ".wmv"
    };

    /// <summary>
    /// This is 10 * 1024 * 1024 = 10,485,760 bytes; the check is strictly greater-than, so a file
    /// of exactly this size is accepted.
    /// </summary>
    private const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10MB
    private const int MaxDurationSeconds = 180; // 3 minutes
    private const string AliyunAsrEndpoint = "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation";

    private readonly ModelDescriptor _descriptor;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Set by Dispose so that a second call does nothing.
    /// </summary>
    private bool _disposed;

    public AliyunSpeechClient(ModelDescriptor descriptor)
    {
        _descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        // Each instance owns this HttpClient. When its five-minute timeout expires, the call
        // throws a TaskCanceledException that the caller did not request, which TranscribeAsync
        // reports as a timeout.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
    }

    /// <summary>
    /// Throws ArgumentException or FileNotFoundException before the try block, so those reach the
    /// caller unwrapped; everything after, except the caller's own cancellation, is reported as
    /// DorrinorAIException.
    /// </summary>
    public async Task<string> TranscribeAsync(string audioFilePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(audioFilePath))
        {
            throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
        }

        if (!File.Exists(audioFilePath))
        {
            throw new FileNotFoundException($"音频文件不存在: {audioFilePath}");
        }

        // 验证文件格式
        var extension = Path.GetExtension(audioFilePath);
        // Format and size failures are thrown before the try, so they reach the caller directly
        // instead of passing through the catch clauses.
        if (!SupportedFormats.Contains(extension))
        {
            throw new DorrinorAIException(
                $"不支持的音频格式: {extension}。" +
                $"支持的格式: {string.Join(", ", SupportedFormats)}");
        }

        // 验证文件大小
        var fileInfo = new FileInfo(audioFilePath);
        if (fileInfo.Length > MaxFileSizeBytes)
        {
            // The size is shown in MB to two decimals; for example, 12,582,912 bytes appears as
            // 12.00MB.
            throw new DorrinorAIException(
                $"音频文件过大: {fileInfo.Length / 1024.0 / 1024.0:F2}MB。" +
                $"最大支持 10MB");
        }

        try
        {
            Logger.Info($"阿里云语音识别开始: {Path.GetFileName(audioFilePath)}");

            // 读取音频文件并转换为 Base64 Data URL
            var audioBytes = await File.ReadAllBytesAsync(audioFilePath, cancellationToken);
            // The whole file is held in memory, and base64 grows it by about a third, so a 10MB
            // file becomes roughly 14 million characters in the request body.
            var base64 = Convert.ToBase64String(audioBytes);
            var mimeType = GetMimeType(extension);
            var dataUrl = $"data:{mimeType};base64,{base64}";

            Logger.Info($"音频文件大小: {fileInfo.Length / 1024.0:F2}KB, MIME类型: {mimeType}");

            // 构建请求体
            var requestBody = JsonSerializer.Serialize(new
            {
                model = _descriptor.Name,
                input = new
                {
                    messages = new object[]
                    {
                        new
                        {
                            role = "system",
                            content = new object[]
                            {
                                new { text = "" }
                            }
                        },
                        new
                        {
                            role = "user",
                            content = new object[]
                            {
                                new { audio = dataUrl }
                            }
                        }
                    }
                },
                parameters = new
                {
                    asr_options = new
                    {
                        enable_words = true,
                        enable_speaker_diarization = true
                    }
                }
            }, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            Logger.Info($"请求体: {requestBody}");

            // 发送请求到阿里云
            using var request = new HttpRequestMessage(HttpMethod.Post, AliyunAsrEndpoint)
            {
                Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
            };

            // The descriptor's ApiKey is sent as a bearer token on this request only, not as a
            // default header of the HttpClient.
            request.Headers.Add("Authorization", $"Bearer {_descriptor.ApiKey}");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read before the status check so that an error response's text can go
            // into both the log and the exception message.
            var responseBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                Logger.Error($"阿里云 API 错误: {response.StatusCode} - {responseBody}");
                throw new DorrinorAIException(
                    $"阿里云语音识别失败: HTTP {response.StatusCode} - {responseBody}");
            }

            Logger.Info($"响应体: {responseBody}");

            // 解析响应
            var resultText = ParseResponse(responseBody);
            Logger.Info($"阿里云语音识别完成: {resultText.Length} 字符");

            return resultText;
        }
        catch (DorrinorAIException)
        {
            // A DorrinorAIException from the status check or from ParseResponse is rethrown
            // unchanged, instead of being wrapped again by the general catch below.
            throw;
        }
        catch (HttpRequestException ex)
        {
            Logger.Error("阿里云网络请求失败: " + ex.Message, ex);
            throw new DorrinorAIException("阿里云网络请求失败: " + ex.Message, ex);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller's own cancellation passes through as it is, not as a timeout.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            // Only cancellations the caller did not request get here, because the filtered
            // OperationCanceledException clause comes first and TaskCanceledException derives from
            // it.
            Logger.Error($"阿里云请求超时: {ex.Message}", ex);
            // What reaches here is the five-minute HttpClient timeout, reported as a timeout.
            throw new DorrinorAIException("阿里云请求超时,请检查网络连接或稍后重试", ex);
        }
        catch (Exception ex)
        {
            // Any other failure, such as an I/O error while reading the file or an
            // InvalidOperationException from ParseResponse when 'text' is not a string, is logged
            // and wrapped here.
            Logger.Error($"阿里云语音识别失败: {ex.Message}", ex);
            throw new DorrinorAIException($"阿里云语音识别失败: {ex.Message}", ex);
        }
    }

    private static string GetMimeType(string extension) => extension.ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".m4a" => "audio/mp4",
        ".aac" => "audio/aac",
        ".ogg" => "audio/ogg",
        ".opus" => "audio/opus",
        ".flac" => "audio/flac",
        ".webm" => "audio/webm",
        ".amr" => "audio/amr",
        ".wma" => "audio/x-ms-wma",
        ".aiff" => "audio/aiff",
        ".avi" => "video/x-msvideo",
        ".flv" => "video/x-flv",
        ".mkv" => "video/x-matroska",
        ".mp4" => "video/mp4",
        ".mpeg" => "video/mpeg",
        ".wmv" => "video/x-ms-wmv",
        _ => "audio/mpeg"
    };

    /// <summary>
    /// Expects output.choices[0].message.content[0].text; each missing level raises a
    /// DorrinorAIException naming it.
    /// </summary>
    private string ParseResponse(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var result = document.RootElement;

            if (!result.TryGetProperty("output", out var output))
            {
                throw new DorrinorAIException("阿里云响应格式错误: 缺少 'output' 字段");
            }

            // A missing 'choices' property and an empty array both produce the same error.
            if (!output.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            {
                throw new DorrinorAIException("阿里云响应格式错误: 'choices' 数组为空");
            }

            var firstChoice = choices[0];
            if (!firstChoice.TryGetProperty("message", out var message))
            {
                throw new DorrinorAIException("阿里云响应格式错误: 缺少 'message' 字段");
            }

            if (!message.TryGetProperty("content", out var content) || content.GetArrayLength() == 0)
            {
                throw new DorrinorAIException("阿里云响应格式错误: 'content' 数组为空");
            }

            var firstContent = content[0];
            if (!firstContent.TryGetProperty("text", out var textElement))
            {
                throw new DorrinorAIException("阿里云响应格式错误: 缺少 'text' 字段");
            }

            var transcribedText = textElement.GetString();

            // GetString returns null for a JSON null; both null and whitespace-only text come back
            // as an empty string rather than as an error.
            if (string.IsNullOrWhiteSpace(transcribedText))
            {
                Logger.Info("阿里云语音识别结果为空");
                return string.Empty;
            }

            return transcribedText;
        }
        catch (JsonException ex)
        {
            // Malformed JSON from JsonDocument.Parse lands here, and the resulting
            // DorrinorAIException passes through TranscribeAsync's first catch unchanged.
            Logger.Error("阿里云响应解析失败: " + ex.Message);
            throw new DorrinorAIException("阿里云响应解析失败: " + ex.Message, ex);
        }
    }

    public void Dispose()
    {
        // Repeated calls are no-ops, so the HttpClient is disposed only once.
        if (_disposed) return;
        _httpClient?.Dispose();
        _disposed = true;
    }
}
