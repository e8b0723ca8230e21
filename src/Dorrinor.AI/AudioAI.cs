using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services;
using Dorrinor.AI.Infrastructure.Services.Realtime;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;
using Dorrinor.AI.Models.Realtime;

namespace Dorrinor.AI;

/// <summary>
///     音频语言模型完全静态工具类：提供音频转文本（ASR）功能
///     使用配置文件中的供应商信息，通过工厂获取供应商的语音转文本客户端
/// </summary>
public static class AudioAI
{
    #region 静态语音转文本方法（配置文件方式 - 推荐）

    /// <summary>
    ///     音频转文本（ASR）- 使用配置文件（异步）
    /// </summary>
    /// <param name="audioFilePath">音频文件路径</param>
    /// <param name="config">LLM 提供商配置</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>识别结果文本</returns>
    /// <exception cref="ArgumentException">当参数为空时抛出</exception>
    /// <exception cref="NotSupportedException">当配置的供应商不支持语音转文本时抛出</exception>
    /// <exception cref="DorrinorAIException">识别失败时抛出</exception>
    public static async Task<string> TranscribeAsync(
        string audioFilePath,
        LLMProviderConfig config,
        CancellationToken cancellationToken = default)
    {
        // Argument checks sit outside the try, so ArgumentException reaches the caller as is and
        // is not wrapped in DorrinorAIException.
        if (string.IsNullOrWhiteSpace(audioFilePath))
        {
            throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
        }

        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        try
        {
            // This call is inside the try, so an initialization failure that is not a
            // DorrinorAIException is logged and wrapped like a transcription failure.
            DorrinorAI.EnsureInitialized();
            Logger.Info($"开始音频识别任务: {config.DisplayName}");

            // 使用工厂获取语音识别客户端
            var result = await SpeechRecognitionClientFactory
                .GetOrCreate(config)
                .TranscribeAsync(audioFilePath, cancellationToken);

            Logger.Info($"音频识别任务完成: {config.DisplayName}");
            return result;
        }
        catch (DorrinorAIException)
        {
            // 库自定义异常直接透传，保留原始类型与信息（含 SpeechRecognitionException）
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller's own cancellation passes through unwrapped.
            throw;
        }
        catch (Exception ex)
        {
            // Everything else is wrapped. The original exception is kept as InnerException, and its
            // message is appended to the new one.
            Logger.Error($"音频识别任务失败: {config.DisplayName}", ex);
            throw new DorrinorAIException($"音频识别失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    ///     音频转文本（ASR）- 直接指定参数（异步）
    /// </summary>
    /// <param name="audioFilePath">音频文件路径</param>
    /// <param name="provider">供应商名称（如 "stepfun"、"aliyun"）</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API 密钥</param>
    /// <param name="endpoint">API 端点（可选，不提供则使用供应商默认端点）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>识别结果文本</returns>
    /// <exception cref="ArgumentException">当参数为空时抛出</exception>
    /// <exception cref="NotSupportedException">当供应商不支持语音转文本时抛出</exception>
    /// <exception cref="DorrinorAIException">识别失败时抛出</exception>
    public static async Task<string> TranscribeAsync(
        string audioFilePath,
        string provider,
        string modelName,
        string apiKey,
        string? endpoint = null,
        CancellationToken cancellationToken = default)
    {
        // audioFilePath is not checked here; the config overload checks it after the endpoint and
        // config have been built.
        if (string.IsNullOrWhiteSpace(provider))
        {
            throw new ArgumentException("提供商名称不能为空", nameof(provider));
        }

        if (string.IsNullOrWhiteSpace(modelName))
        {
            throw new ArgumentException("模型名称不能为空", nameof(modelName));
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API 密钥不能为空", nameof(apiKey));
        }

        // 如果未提供 endpoint，使用供应商默认端点
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            // The provider name is lowercased only for this lookup, so "StepFun" also matches. The
            // config keeps the name exactly as it was passed.
            endpoint = provider.ToLowerInvariant() switch
            {
                "stepfun" => "https://api.stepfun.com/v1/audio/transcriptions",
                "aliyun" => "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation",
                _ => throw new DorrinorAIException($"未知的提供商: {provider}，请手动指定 endpoint 参数")
            };
        }

        // 构建配置对象（使用默认构造函数 + 属性赋值）
        var config = new LLMProviderConfig
        {
            Provider = provider,
            Url = endpoint,
            ApiKey = apiKey,
            Name = modelName
        };

        // 调用核心 ASR 方法
        return await TranscribeAsync(audioFilePath, config, cancellationToken);
    }

    /// <summary>
    ///     流式音频转文本（ASR）- 使用配置文件
    ///     通过 IAsyncEnumerable 返回识别结果，方便实时处理增量识别
    /// </summary>
    /// <param name="audioFilePath">音频文件路径</param>
    /// <param name="config">LLM 提供商配置</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>流式识别结果（IAsyncEnumerable）</returns>
    /// <exception cref="ArgumentException">当参数为空时抛出</exception>
    /// <exception cref="DorrinorAIException">识别失败时抛出</exception>
    public static async IAsyncEnumerable<StreamChunk> TranscribeStreamAsync(
        string audioFilePath,
        LLMProviderConfig config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // This is an async iterator, so none of these checks run when the method is called. They
        // run on the first MoveNextAsync, and that is where the exceptions surface.
        DorrinorAI.EnsureInitialized();

        if (string.IsNullOrWhiteSpace(audioFilePath))
        {
            throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
        }

        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        Logger.Info($"开始音频文件流式识别: {audioFilePath}");

        // 创建自动关闭的实时会话
        await using var session = new RealtimeTranscriptionSession(config, audioFilePath);
        // The session is disposed when this loop ends, when it throws, or when the consumer stops
        // enumerating early.
        await foreach (var chunk in RunTranscriptionSessionAsync(session, cancellationToken))
        {
            yield return chunk;
        }
    }

    /// <summary>
    ///     流式音频转文本（ASR）- 直接指定参数
    ///     通过 IAsyncEnumerable 返回识别结果，方便实时处理增量识别
    /// </summary>
    /// <param name="audioFilePath">音频文件路径</param>
    /// <param name="provider">供应商名称（如 "aliyun"）</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API 密钥</param>
    /// <param name="endpoint">API 端点（可选）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>流式识别结果（IAsyncEnumerable）</returns>
    /// <exception cref="ArgumentException">当参数为空时抛出</exception>
    /// <exception cref="DorrinorAIException">识别失败时抛出</exception>
    public static async IAsyncEnumerable<StreamChunk> TranscribeStreamAsync(
        string audioFilePath,
        string provider,
        string modelName,
        string apiKey,
        string? endpoint = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // 参数校验
        if (string.IsNullOrWhiteSpace(provider))
        {
            throw new ArgumentException("提供商名称不能为空", nameof(provider));
        }

        if (string.IsNullOrWhiteSpace(modelName))
        {
            throw new ArgumentException("模型名称不能为空", nameof(modelName));
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API密钥不能为空", nameof(apiKey));
        }

        // 如果未指定端点，使用默认值
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            // The streaming overloads default to a WebSocket endpoint, and only "aliyun" has one.
            // "stepfun" works here only when an explicit endpoint is given.
            endpoint = provider.ToLowerInvariant() switch
            {
                "aliyun" => "wss://dashscope.aliyuncs.com/api-ws/v1/realtime",
                _ => throw new ArgumentException($"未知的提供商: {provider}，请手动指定 endpoint 参数")
            };
        }

        // 创建配置并调用流式 ASR 方法
        var config = new LLMProviderConfig(modelName, endpoint, apiKey, provider);
        // The config overload calls EnsureInitialized and checks audioFilePath again when
        // enumeration starts.
        await foreach (var chunk in TranscribeStreamAsync(audioFilePath, config, cancellationToken))
        {
            yield return chunk;
        }
    }

    /// <summary>
    ///     流式音频转文本（ASR）- 使用自定义音频源
    ///     通过 IAsyncEnumerable 返回识别结果，适用于 WinForms 麦克风或其他自定义音频输入
    /// </summary>
    /// <param name="audioSource">自定义的音频源</param>
    /// <param name="config">LLM 提供商配置</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>流式识别结果（IAsyncEnumerable）</returns>
    /// <exception cref="ArgumentNullException">当参数为 null 时抛出</exception>
    /// <exception cref="DorrinorAIException">识别失败时抛出</exception>
    /// <example>
    /// <code>
    /// // WinForms 麦克风传入音频示例
    /// var wfAudio = new WinFormsMicrophoneAudioSource();
    /// await foreach (var chunk in AudioAI.TranscribeStreamAsync(wfAudio, config))
    /// {
    /// }
    /// </code>
    /// </example>
    public static async IAsyncEnumerable<StreamChunk> TranscribeStreamAsync(
        IRealtimeAudioSource audioSource,
        LLMProviderConfig config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Initialization runs before the null checks here, so a failure to initialize is reported
        // even when the arguments are also invalid.
        DorrinorAI.EnsureInitialized();

        if (audioSource is null)
        {
            throw new ArgumentNullException(nameof(audioSource));
        }

        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        Logger.Info("开始自定义音频源流式识别");

        // 创建自动关闭的实时会话
        await using var session = new RealtimeTranscriptionSession(config, audioSource);
        // The session is created with the caller's audio source. This method does not dispose that
        // source; only the session is disposed when the loop ends.
        await foreach (var chunk in RunTranscriptionSessionAsync(session, cancellationToken))
        {
            yield return chunk;
        }
    }

    /// <summary>
    ///     流式音频转文本（ASR）- 使用自定义音频源，直接指定参数
    ///     通过 IAsyncEnumerable 返回识别结果
    /// </summary>
    /// <param name="audioSource">自定义的音频源</param>
    /// <param name="provider">供应商名称（如 "aliyun"）</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API 密钥</param>
    /// <param name="endpoint">API 端点（可选）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>流式识别结果（IAsyncEnumerable）</returns>
    /// <exception cref="ArgumentException">当参数为空时抛出</exception>
    /// <exception cref="DorrinorAIException">识别失败时抛出</exception>
    public static async IAsyncEnumerable<StreamChunk> TranscribeStreamAsync(
        IRealtimeAudioSource audioSource,
        string provider,
        string modelName,
        string apiKey,
        string? endpoint = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // 参数校验
        if (audioSource is null)
        {
            throw new ArgumentNullException(nameof(audioSource));
        }

        if (string.IsNullOrWhiteSpace(provider))
        {
            throw new ArgumentException("提供商名称不能为空", nameof(provider));
        }

        if (string.IsNullOrWhiteSpace(modelName))
        {
            throw new ArgumentException("模型名称不能为空", nameof(modelName));
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API密钥不能为空", nameof(apiKey));
        }

        // 如果未指定端点，使用默认值
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            endpoint = provider.ToLowerInvariant() switch
            {
                "aliyun" => "wss://dashscope.aliyuncs.com/api-ws/v1/realtime",
                _ => throw new ArgumentException($"未知的提供商: {provider}，请手动指定 endpoint 参数")
            };
        }

        // 创建配置并调用流式 ASR 方法
        var config = new LLMProviderConfig(modelName, endpoint, apiKey, provider);
        // Nothing is checked until the caller starts enumerating, because this is an iterator too.
        await foreach (var chunk in TranscribeStreamAsync(audioSource, config, cancellationToken))
        {
            yield return chunk;
        }
    }

    /// <summary>
    ///     流式音频转文本（ASR）- 使用默认麦克风实时录音
    /// </summary>
    /// <param name="config">LLM 提供商配置</param>
    /// <param name="silenceThreshold">静音阈值（默认 0.01，0~1 范围）</param>
    /// <param name="silenceDurationMs">静音持续时间（默认 1000 毫秒）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>流式识别结果（IAsyncEnumerable）</returns>
    /// <exception cref="ArgumentNullException">当配置为 null 时抛出</exception>
    /// <exception cref="NotSupportedException">当当前平台不支持麦克风时抛出</exception>
    /// <exception cref="DorrinorAIException">识别失败时抛出</exception>
    /// <example>
    /// <code>
    /// await foreach (var chunk in AudioAI.TranscribeMicrophoneAsync(config, silenceThreshold: 0.02f))
    /// {
    /// }
    /// </code>
    /// </example>
    public static async IAsyncEnumerable<StreamChunk> TranscribeMicrophoneAsync(
        LLMProviderConfig config,
        float silenceThreshold = 0.01f,
        int silenceDurationMs = 1000,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The null check runs before EnsureInitialized here, the opposite of the file and
        // custom-source overloads.
        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        // As with the other iterators, these checks and the microphone creation wait until
        // enumeration starts. A platform without a microphone fails at the first MoveNextAsync.
        DorrinorAI.EnsureInitialized();

        // 创建麦克风音频源
        await using var audioSource = DorrinorAI.CreateMicrophoneAudioSource(silenceThreshold, silenceDurationMs);

        // 调用自定义音频源流式识别
        await foreach (var chunk in TranscribeStreamAsync(audioSource, config, cancellationToken))
        {
            // The audio source is declared before the inner enumeration starts, so it is disposed
            // after the inner session when this loop finishes or is abandoned.
            yield return chunk;
        }
    }

    /// <summary>
    ///     流式音频转文本（ASR）- 使用默认麦克风实时录音，直接指定参数
    /// </summary>
    /// <param name="provider">供应商名称（如 "aliyun"）</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API 密钥</param>
    /// <param name="endpoint">API 端点（可选）</param>
    /// <param name="silenceThreshold">静音阈值（默认 0.01）</param>
    /// <param name="silenceDurationMs">静音持续时间（默认 1000 毫秒）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>流式识别结果（IAsyncEnumerable）</returns>
    /// <exception cref="ArgumentException">当参数为空时抛出</exception>
    /// <exception cref="NotSupportedException">当当前平台不支持麦克风时抛出</exception>
    /// <exception cref="DorrinorAIException">识别失败时抛出</exception>
    /// <example>
    /// <code>
    /// await foreach (var chunk in AudioAI.TranscribeMicrophoneAsync("aliyun", "fun-asr-realtime", apiKey))
    /// {
    /// }
    /// </code>
    /// </example>
    public static async IAsyncEnumerable<StreamChunk> TranscribeMicrophoneAsync(
        string provider,
        string modelName,
        string apiKey,
        string? endpoint = null,
        float silenceThreshold = 0.01f,
        int silenceDurationMs = 1000,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // 参数校验
        if (string.IsNullOrWhiteSpace(provider))
        {
            throw new ArgumentException("提供商名称不能为空", nameof(provider));
        }

        if (string.IsNullOrWhiteSpace(modelName))
        {
            throw new ArgumentException("模型名称不能为空", nameof(modelName));
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API密钥不能为空", nameof(apiKey));
        }

        // 如果未指定端点，使用默认值
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            endpoint = provider.ToLowerInvariant() switch
            {
                "aliyun" => "wss://dashscope.aliyuncs.com/api-ws/v1/realtime",
                _ => throw new ArgumentException($"未知的提供商: {provider}，请手动指定 endpoint 参数")
            };
        }

        // 创建配置并调用流式 ASR 方法
        var config = new LLMProviderConfig(modelName, endpoint, apiKey, provider);
        // silenceThreshold and silenceDurationMs are passed on unchanged; the delegated overload
        // does no validation or conversion of them.
        await foreach (var chunk in TranscribeMicrophoneAsync(config, silenceThreshold, silenceDurationMs, cancellationToken))
        {
            yield return chunk;
        }
    }
    #endregion

    #region 实时语音转文本（流式会话方式）

    /// <summary>
    ///     创建实时语音转文本会话（音频文件模式）
    ///     使用此方法从音频文件流式输入，创建可长期保持的会话
    /// </summary>
    /// <param name="audioFilePath">音频文件路径</param>
    /// <param name="config">LLM 提供商配置</param>
    /// <returns>实时转录会话</returns>
    /// <exception cref="ArgumentException">当参数为空时抛出</exception>
    /// <exception cref="NotSupportedException">当配置的供应商不支持实时转录时抛出</exception>
    /// <example>
    /// <code>
    /// await using var session = AudioAI.CreateTranscriptionSession("audio.pcm", config);
    /// session.TranscriptionDelta += (s, delta) => Console.WriteLine($"增量: {delta}");
    /// session.TranscriptionReceived += (s, fullText) => Console.WriteLine($"完整: {fullText}");
    /// await session.StartRecordingAsync();
    /// </code>
    /// </example>
    public static IRealtimeTranscriptionSession CreateTranscriptionSession(
        string audioFilePath,
        LLMProviderConfig config)
    {
        // This method is not an iterator, so its checks and the session construction happen at
        // once. The returned session has not been started; the caller starts it and disposes it.
        DorrinorAI.EnsureInitialized();

        if (string.IsNullOrWhiteSpace(audioFilePath))
        {
            throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
        }

        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        Logger.Info($"创建实时转录会话（音频文件模式）: {audioFilePath}");

        // Events must be subscribed on the returned session before StartRecordingAsync, or early
        // text can be missed.
        return new RealtimeTranscriptionSession(config, audioFilePath);
    }

    /// <summary>
    ///     创建实时语音转文本会话（自定义音频源模式）
    ///     使用此方法创建自定义音频输入的会话
    /// </summary>
    /// <param name="config">LLM 提供商配置</param>
    /// <param name="audioSource">自定义音频源</param>
    /// <returns>实时转录会话</returns>
    /// <exception cref="ArgumentNullException">当参数为 null 时抛出</exception>
    /// <exception cref="NotSupportedException">当配置的供应商不支持实时转录时抛出</exception>
    /// <example>
    /// <code>
    /// // 麦克风音频源（需实现 IRealtimeAudioSource 接口）
    /// await using var audioSource = new MyMicrophoneAudioSource();
    /// await using var session = AudioAI.CreateTranscriptionSession(config, audioSource);
    /// session.TranscriptionReceived += (s, fullText) => Console.WriteLine($"完整: {fullText}");
    /// await session.StartRecordingAsync();
    /// </code>
    /// </example>
    public static IRealtimeTranscriptionSession CreateTranscriptionSession(
        LLMProviderConfig config,
        IRealtimeAudioSource audioSource)
    {
        DorrinorAI.EnsureInitialized();

        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        if (audioSource is null)
        {
            throw new ArgumentNullException(nameof(audioSource));
        }

        Logger.Info("创建实时转录会话（自定义音频源）");

        return new RealtimeTranscriptionSession(config, audioSource);
    }

    /// <summary>
    ///     创建实时语音转文本会话（麦克风录音模式）
    ///     使用默认麦克风设备进行实时录音和转录
    /// </summary>
    /// <param name="config">LLM 提供商配置</param>
    /// <param name="silenceThreshold">静音阈值（默认 0.01，0-1 之间）</param>
    /// <param name="silenceDurationMs">静音持续时间（默认 1000 毫秒）</param>
    /// <returns>实时转录会话</returns>
    /// <exception cref="PlatformNotSupportedException">当当前平台不支持麦克风录音时抛出</exception>
    /// <example>
    /// <code>
    /// await using var session = AudioAI.CreateTranscriptionSession(config, silenceThreshold: 0.01f, silenceDurationMs: 1000);
    /// session.TranscriptionDelta += (s, delta) => Console.WriteLine($"增量: {delta}");
    /// session.TranscriptionReceived += (s, fullText) => Console.WriteLine($"完整: {fullText}");
    /// await session.StartRecordingAsync();
    /// </code>
    /// </example>
    public static IRealtimeTranscriptionSession CreateTranscriptionSession(
        LLMProviderConfig config,
        float silenceThreshold = 0.01f,
        int silenceDurationMs = 1000)
    {
        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        // The microphone source is created only after initialization, and only once config has
        // been checked, so a null config does not open a device.
        DorrinorAI.EnsureInitialized();

        Logger.Info("创建实时转录会话（麦克风模式）");

        // 创建麦克风音频源
        var audioSource = DorrinorAI.CreateMicrophoneAudioSource(silenceThreshold, silenceDurationMs);

        // The audio source is referenced only by the returned session. Disposing the session is
        // the caller's only handle on it.
        return new RealtimeTranscriptionSession(config, audioSource);
    }

    /// <summary>
    ///     创建实时语音转文本会话（麦克风录音模式，直接指定参数）
    ///     使用默认麦克风设备进行实时录音和转录
    /// </summary>
    /// <param name="provider">供应商名称（如 "aliyun"）</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API 密钥</param>
    /// <param name="endpoint">API 端点（可选）</param>
    /// <param name="silenceThreshold">静音阈值（默认 0.01）</param>
    /// <param name="silenceDurationMs">静音持续时间（默认 1000 毫秒）</param>
    /// <returns>实时转录会话</returns>
    /// <exception cref="ArgumentException">当参数为空时抛出</exception>
    /// <exception cref="PlatformNotSupportedException">当当前平台不支持麦克风录音时抛出</exception>
    /// <example>
    /// <code>
    /// await using var session = AudioAI.CreateTranscriptionSession("aliyun", "fun-asr-realtime", apiKey);
    /// session.TranscriptionDelta += (s, delta) => Console.WriteLine($"增量: {delta}");
    /// session.TranscriptionReceived += (s, fullText) => Console.WriteLine($"完整: {fullText}");
    /// await session.StartRecordingAsync();
    /// </code>
    /// </example>
    public static IRealtimeTranscriptionSession CreateTranscriptionSession(
        string provider,
        string modelName,
        string apiKey,
        string? endpoint = null,
        float silenceThreshold = 0.01f,
        int silenceDurationMs = 1000)
    {
        // 参数校验
        if (string.IsNullOrWhiteSpace(provider))
        {
            throw new ArgumentException("提供商名称不能为空", nameof(provider));
        }

        if (string.IsNullOrWhiteSpace(modelName))
        {
            throw new ArgumentException("模型名称不能为空", nameof(modelName));
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API密钥不能为空", nameof(apiKey));
        }

        // 如果未指定端点，使用默认值
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            // As in the streaming overloads, only "aliyun" has a default WebSocket endpoint; any
            // other provider needs an explicit endpoint.
            endpoint = provider.ToLowerInvariant() switch
            {
                "aliyun" => "wss://dashscope.aliyuncs.com/api-ws/v1/realtime",
                _ => throw new ArgumentException($"未知的提供商: {provider}，请手动指定 endpoint 参数")
            };
        }

        // 创建配置并调用麦克风录音方法
        var config = new LLMProviderConfig(modelName, endpoint, apiKey, provider);
        // The arguments resolve to the (config, float, int) overload, which opens the default
        // microphone, not the custom-source overload.
        return CreateTranscriptionSession(config, silenceThreshold, silenceDurationMs);
    }

    /// <summary>
    ///     运行实时转录会话并转换为 IAsyncEnumerable
    ///     使用 Channel 在事件回调和异步流之间建立桥梁
    /// </summary>
    private static async IAsyncEnumerable<StreamChunk> RunTranscriptionSessionAsync(
        RealtimeTranscriptionSession session,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Unbounded, so event handlers never block or lose a chunk while the writer is open; a
        // reader that falls behind makes the queue grow in memory instead.
        var channel = Channel.CreateUnbounded<StreamChunk>();
        var completionSource = new TaskCompletionSource<bool>();

        // 订阅会话事件
        session.TranscriptionDelta += (sender, text) =>
        {
            // The TranscriptionDelta and TranscriptionReceived handlers capture the channel, so
            // they keep writing to it for as long as the session raises events, even after the
            // reader stops.
            if (!string.IsNullOrEmpty(text))
            {
                // Partial and final text both become ChunkType.Answer, so the reader cannot tell
                // them apart by chunk type. Null or empty text is skipped so no empty chunks are
                // yielded.
                channel.Writer.TryWrite(new StreamChunk(text, ChunkType.Answer));
            }
        };

        session.TranscriptionReceived += (sender, text) =>
        {
            if (!string.IsNullOrEmpty(text))
            {
                channel.Writer.TryWrite(new StreamChunk(text, ChunkType.Answer));
            }
        };

        session.SpeechEnded += (sender, args) =>
        {
            Logger.Info("实时转录会话已结束");
            // TrySet is used because SpeechEnded and Error can both fire; only the first signal
            // counts, and later ones are ignored.
            completionSource.TrySetResult(true);
        };

        session.Error += (sender, ex) =>
        {
            Logger.Error("实时转录会话发生错误", ex);
            completionSource.TrySetException(ex);
        };

        // 启动录音任务
        _ = Task.Run(async () =>
        {
            Exception? failure = null;
            try
            {
                // StartRecordingAsync returning does not end the stream. The stream ends only on
                // SpeechEnded, Error, an exception from this call, or cancellation.
                await session.StartRecordingAsync(cancellationToken);
                // 等待完成信号
                await completionSource.Task;
            }
            catch (Exception ex)
            {
                // Errors from the session, including those passed through Error, end the reader's
                // stream with a DorrinorAIException; a cancellation is handed on as it is.
                Logger.Error("实时转录任务异常", ex);
                failure = ex as OperationCanceledException ?? (Exception)new DorrinorAIException($"实时转录失败: {ex.Message}", ex);
            }
            finally
            {
                // The service sends a segment's transcript only after the silence that ends it, so
                // the last transcripts arrive after SpeechEnded. Disposing the session waits for
                // them before the writer completes; completing in finally means ReadAllAsync ends
                // on every path.
                await session.DisposeAsync();
                channel.Writer.Complete(failure);
            }
        }, cancellationToken);

        // 从 Channel 中读取并返回数据
        await foreach (var chunk in channel.Reader.ReadAllAsync(cancellationToken))
        {
            yield return chunk;
        }
    }

    #endregion
}
