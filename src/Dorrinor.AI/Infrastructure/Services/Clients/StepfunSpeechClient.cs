/*
 * Sends a local audio file to a speech-recognition HTTP endpoint and returns the recognized text.
 * The constructor keeps the descriptor and creates an HttpClient owned by this instance.
 * TranscribeAsync checks the path, existence, extension and size, then posts a multipart form to
 * the descriptor's Url with a bearer key and reads the "text" field of the JSON reply. Errors
 * raised during the request surface as DorrinorAIException, except cancellation by the caller;
 * Dispose releases the HttpClient.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services.Clients;

/// <summary>
/// Stepfun 语音识别客户端,实现 ISpeechRecognitionClient 接口。
/// 支持多种音频格式转文字。
/// </summary>
internal sealed class StepfunSpeechClient : ISpeechRecognitionClient, IDisposable
{
    /// <summary>
    /// Supplies ApiKey and Url, both read again on every TranscribeAsync call.
    /// </summary>
    private readonly ModelDescriptor _descriptor;
    /// <summary>
    /// Created per instance and released only by Dispose; its default headers are rewritten on each
    /// call.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Lets Dispose run more than once without disposing the HttpClient twice.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 支持的音频格式(扩展名,小写)
    /// </summary>
    private static readonly HashSet<string> SupportedFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".flac",
        ".mp3",
        ".mp4",
        ".mpeg",
        ".mpga",
        ".m4a",
        ".ogg",
        ".wav",
        ".webm",
        ".aac",
        ".opus"
    };

    /// <summary>
    /// 最大文件大小(100MB)
    /// </summary>
    private const long MaxFileSizeBytes = 100 * 1024 * 1024;

    /// <summary>
    /// 初始化 <see cref="StepfunSpeechClient"/> 类的新实例。
    /// </summary>
    /// <param name="descriptor">模型描述符,包含 API 密钥和基础 URL。</param>
    /// <exception cref="ArgumentNullException">当 <paramref name="descriptor"/> 为 null 时抛出。</exception>
    public StepfunSpeechClient(ModelDescriptor descriptor)
    {
        _descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        // When this five-minute limit is exceeded, HttpClient throws TaskCanceledException, which
        // the catch at the end of TranscribeAsync reports as a timeout.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
    }

    /// <summary>
    /// 将音频文件转换为文本。
    /// </summary>
    /// <param name="audioFilePath">音频文件的本地路径,支持的格式:flac, mp3, mp4, mpeg, mpga, m4a, ogg, wav, webm, aac, opus。</param>
    /// <param name="cancellationToken">用于取消操作的令牌。</param>
    /// <returns>一个表示异步操作的任务,其结果为识别的文本内容。如果音频中无语音,返回空字符串。</returns>
    /// <exception cref="FileNotFoundException">当音频文件不存在时抛出。</exception>
    /// <exception cref="DorrinorAIException">当音频格式不支持、文件过大、网络请求失败或 API 返回错误时抛出。</exception>
    public async Task<string> TranscribeAsync(
        string audioFilePath,
        CancellationToken cancellationToken = default)
    {
        // These checks run outside the try block, so ArgumentException and FileNotFoundException
        // reach the caller unwrapped rather than as DorrinorAIException.
        if (string.IsNullOrWhiteSpace(audioFilePath))
        {
            throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
        }

        // 验证文件存在
        if (!File.Exists(audioFilePath))
        {
            throw new FileNotFoundException($"音频文件不存在: {audioFilePath}");
        }

        // 验证文件格式
        var extension = Path.GetExtension(audioFilePath);
        // The set ignores case, so ".WAV" passes; a path with no extension yields an empty string
        // and is rejected.
        if (!SupportedFormats.Contains(extension))
        {
            throw new DorrinorAIException(
                $"不支持的音频格式: {extension}。" +
                $"支持的格式: {string.Join(", ", SupportedFormats)}"
            );
        }

        // 验证文件大小
        var fileInfo = new FileInfo(audioFilePath);
        // The limit is 104,857,600 bytes, and a file of exactly that size is accepted; the message
        // uses integer division, so 150,000,000 bytes is shown as 143MB.
        if (fileInfo.Length > MaxFileSizeBytes)
        {
            throw new DorrinorAIException(
                $"音频文件过大: {fileInfo.Length / 1024 / 1024}MB。" +
                $"最大支持 100MB"
            );
        }

        // Only failures from here on are logged and wrapped; the checks above throw directly.
        try
        {
            Logger.Info($"Stepfun 语音识别开始: {Path.GetFileName(audioFilePath)}");

            // 使用 multipart/form-data 格式发送请求
            using var content = new MultipartFormDataContent();

            // 添加 model 参数
            content.Add(new StringContent("step-asr"), "model");
            // The reply is parsed as JSON below, so this field must stay "json".
            content.Add(new StringContent("json"), "response_format");

            // 添加音频文件
            var audioBytes = await File.ReadAllBytesAsync(audioFilePath, cancellationToken);
            var audioContent = new ByteArrayContent(audioBytes);
            // The type is sent as generic bytes for every format; only the file name passed next
            // carries the extension.
            audioContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(audioContent, "file", Path.GetFileName(audioFilePath));

            // 添加授权头
            _httpClient.DefaultRequestHeaders.Clear();
            // Clearing first keeps a second call from adding a duplicate Authorization header.
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_descriptor.ApiKey}");

            using var response = await _httpClient.PostAsync(
                _descriptor.Url,
                content,
                cancellationToken
            );

            // The body is read before the status check so an error message can include the
            // server's text.
            var responseBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                Logger.Error($"Stepfun API 错误: {response.StatusCode} - {responseBody}");
                throw new DorrinorAIException(
                    $"Stepfun 语音识别失败: HTTP {response.StatusCode} - {responseBody}"
                );
            }

            // Invalid JSON throws JsonException, which the general catch wraps.
            using var document = JsonDocument.Parse(responseBody);

            // 提取 text 字段
            if (!document.RootElement.TryGetProperty("text", out var textElement))
            {
                throw new DorrinorAIException("Stepfun 响应格式错误: 缺少 'text' 字段");
            }

            // A JSON null gives null here and becomes an empty string below; a non-string value
            // makes GetString throw, which the general catch wraps.
            var result = textElement.GetString();
            if (string.IsNullOrWhiteSpace(result))
            {
                Logger.Info("Stepfun 语音识别结果为空");
                return string.Empty;
            }

            Logger.Info($"Stepfun 语音识别完成: {result.Length} 字符");
            return result;
        }
        catch (DorrinorAIException)
        {
            // Rethrowing keeps the errors raised above from being wrapped a second time by the
            // general catch.
            throw;
        }
        catch (HttpRequestException ex)
        {
            Logger.Error($"Stepfun 网络请求失败: {ex.Message}", ex);
            throw new DorrinorAIException($"Stepfun 网络请求失败: {ex.Message}", ex);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller's own cancellation passes through as it is, not as a timeout.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            // Reached only when the caller's token was not cancelled, so this is treated as the
            // HttpClient timeout.
            Logger.Error($"Stepfun 请求超时: {ex.Message}", ex);
            throw new DorrinorAIException($"Stepfun 请求超时,请检查网络连接或稍后重试", ex);
        }
        catch (Exception ex)
        {
            Logger.Error($"Stepfun 语音识别失败: {ex.Message}", ex);
            throw new DorrinorAIException($"Stepfun 语音识别失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 释放客户端使用的资源。
    /// </summary>
    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed)
            return;

        _httpClient?.Dispose();
        _disposed = true;
    }
}
