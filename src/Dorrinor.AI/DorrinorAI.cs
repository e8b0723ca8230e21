/*
 * Static entry point that applies global options once and then sends chat requests to model
 * clients from ModelClientFactory and realtime transcription to RealtimeTranscriptionSession.
 * Every chat and transcription path reaches EnsureInitialized, which falls back to default options
 * when Initialize was never called. Shutdown clears the clients and resets the flag, so the next
 * call initializes again. The string-based convenience overloads validate their arguments, build
 * an LLMProviderConfig and forward to the config-based overload. Transcription from a file, a
 * custom source or the Windows microphone runs through RunTranscriptionSessionAsync, which turns
 * session events into a channel of text chunks that the caller reads.
 */
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services;
using Dorrinor.AI.Infrastructure.Services.Realtime;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;
using Dorrinor.AI.Models.Realtime;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Dorrinor.AI
{
    /// <summary>
    /// Dorrinor.AI 客户端 - 使用流式 API
    /// </summary>
    public static class DorrinorAI
    {
        /// <summary>
        /// 标志是否已初始化
        /// </summary>
        private static volatile bool _initialized = false;
        /// <summary>
        /// 初始化锁
        /// </summary>
        private static readonly object _initLock = new object();

        /// <summary>
        /// 初始化 DorrinorAI（可选，首次使用时会自动初始化）
        /// </summary>
        /// <param name="configure">配置选项</param>
        public static void Initialize(Action<DorrinorAIOptions>? configure = null)
        {
            // Fast path without the lock. The field is volatile, so a thread that reads true also
            // sees the logger and URL settings written before the flag was set.
            if (_initialized)
                return;

            lock (_initLock)
            {
                // Checked again under the lock because another thread may have finished
                // initializing while this one waited. Once initialized, any later configure
                // delegate is ignored until Shutdown.
                if (_initialized)
                    return;

                var options = new DorrinorAIOptions();
                // With a null delegate the options keep their defaults. If the delegate throws,
                // the lock is released with _initialized still false, so the next call tries
                // again.
                configure?.Invoke(options);

                // 如果启用日志记录，则启动日志系统
                if (options.EnableChatLogging)
                {
                    Logger.Enable();
                }
                else
                {
                    Logger.Disable();
                }
                // Copies the option into a static on CodexAI, so it applies process-wide and not
                // per call.
                CodexAI.ApiUrl = options.CodexApiUrl;
                // Set last, after all settings are applied, so the fast path above never sees a
                // half-configured state.
                _initialized = true;
            }
        }

        /// <summary>
        /// 确保已初始化
        /// </summary>
        internal static void EnsureInitialized()
        {
            if (!_initialized)
            {
                // Uses default options. If a library call runs before the host calls
                // Initialize(configure), those defaults win and the later Initialize returns early
                // without applying its delegate.
                Initialize();
            }
        }

        /// <summary>
        /// AI推理（使用预定义模型的快捷方法）
        /// </summary>
        /// <param name="prompt">问题提示</param>
        /// <param name="model">模型配置</param>
        /// <param name="useReasoningMode">是否启用推理模式（默认false）</param>
        /// <param name="systemPrompt">系统提示（可选）</param>
        /// <param name="temperature">温度参数（0-2，默认0.1）</param>
        /// <param name="topP">核采样参数（0-1，默认0.1）</param>
        /// <param name="apiKey">API密钥（可选，优先使用此参数而非config.ApiKey）</param>
        /// <returns>推理结果（包含推理过程和最终答案）</returns>
        /// <exception cref="ArgumentException">当参数无效时</exception>
        /// <exception cref="DorrinorAIException">当AI推理失败时</exception>
        [Obsolete("此方法已废弃，请使用 TextAI.AskAsync 进行文本对话", error: false)]
        public static async Task<ChatResult> ThinkAsync(
            string prompt,
            LLMProviderConfig model,
            bool useReasoningMode = false,
            string? systemPrompt = null,
            double temperature = 0.1,
            double topP = 0.1,
            string? apiKey = null)
        {
            // Checked outside the try block, so argument errors reach the caller as
            // ArgumentException and are not wrapped in DorrinorAIException.
            if (string.IsNullOrWhiteSpace(prompt))
                throw new ArgumentException("问题不能为空", nameof(prompt));

            if (model == null)
                throw new ArgumentNullException(nameof(model));

            try
            {
                EnsureInitialized();
                Logger.Info($"开始AI推理任务: {model.DisplayName}, 推理模式: {useReasoningMode}");
                // A non-null apiKey overrides the key in model. A new config is built with the
                // same name, URL and provider, and the caller's object is left unchanged. An empty
                // string still counts as an override because only null is tested.
                var client = ModelClientFactory.GetOrCreate(
                    apiKey != null ? new LLMProviderConfig(model.Name, model.Url, apiKey, model.Provider) : model
                );
                // The sampling values are passed through without range checks here. Any limit
                // comes from the client or the remote service.
                var result = await client.ChatAsync(
                    prompt,
                    systemPrompt,
                    useReasoningMode,
                    temperature,
                    topP
                );

                Logger.Info($"AI推理任务完成: {model.DisplayName}");
                return result;
            }
            catch (DorrinorAIException)
            {
                // Already a library exception, so it is rethrown unchanged rather than wrapped a
                // second time. Note that OperationCanceledException is not excluded and falls into
                // the general handler below.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error($"AI推理任务失败: {model.DisplayName}", ex);
                // Every other failure becomes a DorrinorAIException, with the original kept as the
                // inner exception.
                throw new DorrinorAIException($"AI推理失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// AI推理（使用自定义端点的便捷方法）
        /// </summary>
        /// <param name="prompt">问题提示</param>
        /// <param name="endpoint">API端点URL</param>
        /// <param name="modelName">模型名称</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="provider">提供商名称（如阿里云、火山引擎等）</param>
        /// <param name="useReasoningMode">是否启用推理模式（默认false）</param>
        /// <param name="systemPrompt">系统提示（可选）</param>
        /// <param name="temperature">温度参数（0-2，默认0.1）</param>
        /// <param name="topP">核采样参数（0-1，默认0.1）</param>
        /// <returns>推理结果</returns>
        [Obsolete("此方法已废弃，请使用 TextAI.AskAsync 进行文本对话", error: false)]
        public static async Task<ChatResult> ThinkAsync(
            string prompt,
            string endpoint,
            string modelName,
            string apiKey,
            string provider,
            bool useReasoningMode = false,
            string? systemPrompt = null,
            double temperature = 0.1,
            double topP = 0.1)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new ArgumentException("端点URL不能为空", nameof(endpoint));
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("模型名称不能为空", nameof(modelName));
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("提供商名称不能为空", nameof(provider));

            // A null key becomes an empty string and is not validated, unlike the transcription
            // overloads. The prompt is checked by the overload called here. No separate apiKey is
            // passed, so the key in the new config is the one used.
            var model = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);
            return await ThinkAsync(prompt, model, useReasoningMode, systemPrompt, temperature, topP);
        }

        /// <summary>
        /// AI流式推理（使用预定义模型配置）
        /// </summary>
        /// <param name="prompt">问题提示</param>
        /// <param name="model">模型配置</param>
        /// <param name="useReasoningMode">是否启用推理模式（默认false）</param>
        /// <param name="systemPrompt">系统提示（可选）</param>
        /// <param name="temperature">温度参数（0-2，默认0.1）</param>
        /// <param name="topP">核采样参数（0-1，默认0.1）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="onTokenReceived">接收到token时的回调，用于实时输出</param>
        /// <param name="apiKey">API密钥（可选，优先使用此参数而非config.ApiKey）</param>
        /// <returns>流式推理结果的异步枚举器</returns>
        /// <exception cref="ArgumentException">当参数无效时</exception>
        /// <exception cref="DorrinorAIException">当AI推理失败时</exception>
        [Obsolete("此方法已废弃，请使用 TextAI.AskStreamAsync 进行文本流式对话", error: false)]
        public static async IAsyncEnumerable<ChatResult> ThinkStreamAsync(
            string prompt,
            LLMProviderConfig model,
            bool useReasoningMode = false,
            string? systemPrompt = null,
            double temperature = 0.1,
            double topP = 0.1,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default,
            Action<StreamChunk>? onTokenReceived = null,
            string? apiKey = null)
        {
            // This is an async iterator, so these checks and everything below only run when the
            // caller starts enumerating, not when the method is called. Argument errors appear at
            // the first MoveNextAsync.
            if (string.IsNullOrWhiteSpace(prompt))
                throw new ArgumentException("问题不能为空", nameof(prompt));

            if (model == null)
                throw new ArgumentNullException(nameof(model));

            EnsureInitialized();
            Logger.Info($"开始AI流式推理任务: {model.DisplayName}, 推理模式: {useReasoningMode}");

            // Same key override rule as ThinkAsync: a non-null apiKey replaces the key in the
            // config given to the factory.
            var client = ModelClientFactory.GetOrCreate(
                apiKey != null ? new LLMProviderConfig(model.Name, model.Url, apiKey, model.Provider) : model
            );
            // Unlike ThinkAsync, failures from the stream are not wrapped in DorrinorAIException; they
            // propagate as thrown.
            await foreach (var chunk in client.ChatStreamAsync(
                prompt,
                systemPrompt,
                useReasoningMode,
                temperature,
                topP,
                cancellationToken,
                onTokenReceived
            ))
            {
                yield return chunk;
            }

            // Logged only when the stream is read to the end. An early break, a cancellation or a
            // thrown error skips it.
            Logger.Info($"AI流式推理任务完成: {model.DisplayName}");
        }

        /// <summary>
        /// AI流式推理（使用自定义端点的便捷方法）
        /// </summary>
        /// <param name="prompt">问题提示</param>
        /// <param name="endpoint">API端点URL</param>
        /// <param name="modelName">模型名称</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="provider">提供商名称（如阿里云、火山引擎等）</param>
        /// <param name="useReasoningMode">是否启用推理模式（默认false）</param>
        /// <param name="systemPrompt">系统提示（可选）</param>
        /// <param name="temperature">温度参数（0-2，默认0.1）</param>
        /// <param name="topP">核采样参数（0-1，默认0.1）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="onTokenReceived">接收到token时的回调，用于实时输出</param>
        /// <returns>流式推理结果的异步枚举器</returns>
        [Obsolete("此方法已废弃，请使用 TextAI.AskStreamAsync 进行文本流式对话", error: false)]
        public static async IAsyncEnumerable<ChatResult> ThinkStreamAsync(
            string prompt,
            string endpoint,
            string modelName,
            string apiKey,
            string provider,
            bool useReasoningMode = false,
            string? systemPrompt = null,
            double temperature = 0.1,
            double topP = 0.1,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default,
            Action<StreamChunk>? onTokenReceived = null)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new ArgumentException("端点URL不能为空", nameof(endpoint));
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("模型名称不能为空", nameof(modelName));
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("提供商名称不能为空", nameof(provider));

            // Same key handling as the non-streaming overload. The cancellation token and callback
            // are forwarded, so the inner stream honours them.
            var model = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);
            await foreach (var chunk in ThinkStreamAsync(prompt, model, useReasoningMode, systemPrompt, temperature, topP, cancellationToken, onTokenReceived))
            {
                yield return chunk;
            }
        }

        #region 实时语音识别方法

        /// <summary>
        /// 流式语音识别音频文件（实时返回识别结果）
        /// </summary>
        /// <param name="audioFilePath">音频文件路径</param>
        /// <param name="config">模型配置</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步枚举器（StreamChunk 类型）</returns>
        /// <exception cref="ArgumentException">参数错误时抛出</exception>
        /// <exception cref="TimeoutException">超时时抛出</exception>
        [Obsolete("此方法已废弃，请使用 AudioAI.TranscribeStreamAsync 进行音频流式识别", error: false)]
        public static async IAsyncEnumerable<StreamChunk> TranscribeStreamAsync(
            string audioFilePath,
            LLMProviderConfig config,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Initialization runs before validation here. Because this is an iterator, both happen
            // on the first enumeration.
            EnsureInitialized();

            if (string.IsNullOrWhiteSpace(audioFilePath))
                throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));

            if (config == null)
                throw new ArgumentNullException(nameof(config));

            Logger.Info($"开始音频文件流式识别: {audioFilePath}");

            // The session is handed to RunTranscriptionSessionAsync, which disposes it whether the
            // stream completes, fails or is abandoned.
            var session = new RealtimeTranscriptionSession(config, audioFilePath);
            await foreach (var chunk in RunTranscriptionSessionAsync(session, cancellationToken))
            {
                yield return chunk;
            }
        }

        /// <summary>
        /// 流式语音识别音频文件（便捷方法）
        /// </summary>
        /// <param name="audioFilePath">音频文件路径</param>
        /// <param name="provider">提供商名称（如：aliyun）</param>
        /// <param name="modelName">模型名称</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="endpoint">端点URL（可选，如果不提供则使用预设）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步枚举器（StreamChunk 类型）</returns>
        [Obsolete("此方法已废弃，请使用 AudioAI.TranscribeStreamAsync 进行音频流式识别", error: false)]
        public static async IAsyncEnumerable<StreamChunk> TranscribeStreamAsync(
            string audioFilePath,
            string provider,
            string modelName,
            string apiKey,
            string? endpoint = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("提供商名称不能为空", nameof(provider));
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("模型名称不能为空", nameof(modelName));
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API密钥不能为空", nameof(apiKey));

            // A missing endpoint is only filled in for one provider name, matched
            // case-insensitively, so "AliYun" also maps to the built-in realtime URL. When an
            // endpoint is supplied, the provider name is not checked at all.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                // 使用预定义的提供商配置
                if (provider.ToLowerInvariant() == "aliyun")
                {
                    endpoint = "wss://dashscope.aliyuncs.com/api-ws/v1/realtime";
                }
                else
                {
                    // Any other provider without an explicit endpoint is rejected before a session
                    // is created.
                    throw new ArgumentException($"未知的提供商: {provider}，请手动指定 endpoint 参数");
                }
            }

            var config = new LLMProviderConfig(modelName, endpoint, apiKey, provider);

            await foreach (var chunk in TranscribeStreamAsync(audioFilePath, config, cancellationToken))
            {
                yield return chunk;
            }
        }

        /// <summary>
        /// 使用自定义音频源进行流式语音识别
        /// </summary>
        /// <param name="audioSource">实时音频源实现</param>
        /// <param name="config">模型配置</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步枚举器（StreamChunk 类型）</returns>
        /// <exception cref="ArgumentNullException">参数为空时抛出</exception>
        /// <exception cref="ArgumentException">参数无效时抛出</exception>
        [Obsolete("此方法已废弃，请使用 AudioAI.TranscribeStreamAsync 进行音频流式识别", error: false)]
        public static async IAsyncEnumerable<StreamChunk> TranscribeStreamAsync(
            IRealtimeAudioSource audioSource,
            LLMProviderConfig config,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            if (audioSource == null)
                throw new ArgumentNullException(nameof(audioSource));
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            Logger.Info("开始自定义音频源流式识别");

            // Unlike the file overload, audio comes from the caller's source. This method does not
            // dispose that source.
            var session = new RealtimeTranscriptionSession(config, audioSource);
            await foreach (var chunk in RunTranscriptionSessionAsync(session, cancellationToken))
            {
                yield return chunk;
            }
        }

        /// <summary>
        /// 使用自定义音频源进行流式语音识别（便捷方法）
        /// </summary>
        /// <param name="audioSource">实时音频源实现</param>
        /// <param name="provider">提供商名称（如：aliyun）</param>
        /// <param name="modelName">模型名称</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="endpoint">端点URL（可选）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步枚举器（StreamChunk 类型）</returns>
        [Obsolete("此方法已废弃，请使用 AudioAI.TranscribeStreamAsync 进行音频流式识别", error: false)]
        public static async IAsyncEnumerable<StreamChunk> TranscribeStreamAsync(
            IRealtimeAudioSource audioSource,
            string provider,
            string modelName,
            string apiKey,
            string? endpoint = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (audioSource == null)
                throw new ArgumentNullException(nameof(audioSource));
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("提供商名称不能为空", nameof(provider));
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("模型名称不能为空", nameof(modelName));
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API密钥不能为空", nameof(apiKey));

            // Same endpoint rule as the file overload: blank means the built-in URL for the one
            // known provider, otherwise an error.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                if (provider.ToLowerInvariant() == "aliyun")
                {
                    endpoint = "wss://dashscope.aliyuncs.com/api-ws/v1/realtime";
                }
                else
                {
                    throw new ArgumentException($"未知的提供商: {provider}，请手动指定 endpoint 参数");
                }
            }

            var config = new LLMProviderConfig(modelName, endpoint, apiKey!, provider);

            await foreach (var chunk in TranscribeStreamAsync(audioSource, config, cancellationToken))
            {
                yield return chunk;
            }
        }

        /// <summary>
        /// 流式语音识别（从麦克风，实时返回识别结果）
        /// </summary>
        /// <param name="config">模型配置</param>
        /// <param name="silenceThreshold">静音阈值（0.0-1.0，默认0.01）</param>
        /// <param name="silenceDurationMs">静音持续时间（毫秒，默认1000）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步枚举器（StreamChunk 类型）</returns>
        [Obsolete("此方法已废弃，请使用 AudioAI.TranscribeMicrophoneAsync 进行麦克风实时识别", error: false)]
        public static async IAsyncEnumerable<StreamChunk> TranscribeMicrophoneAsync(
            LLMProviderConfig config,
            float silenceThreshold = 0.01f,
            int silenceDurationMs = 1000,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            EnsureInitialized();

            // await using disposes the microphone source when enumeration ends for any reason,
            // including a consumer break or an exception. Off Windows, CreateMicrophoneAudioSource
            // throws here on the first enumeration.
            await using var audioSource = CreateMicrophoneAudioSource(silenceThreshold, silenceDurationMs);
            await foreach (var chunk in TranscribeStreamAsync(audioSource, config, cancellationToken))
            {
                yield return chunk;
            }
        }

        /// <summary>
        /// 流式语音识别（从麦克风，便捷方法）
        /// </summary>
        /// <param name="provider">提供商名称（如：aliyun）</param>
        /// <param name="modelName">模型名称</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="endpoint">端点URL（可选）</param>
        /// <param name="silenceThreshold">静音阈值（默认0.01）</param>
        /// <param name="silenceDurationMs">静音持续时间（毫秒，默认1000）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步枚举器（StreamChunk 类型）</returns>
        [Obsolete("此方法已废弃，请使用 AudioAI.TranscribeMicrophoneAsync 进行麦克风实时识别", error: false)]
        public static async IAsyncEnumerable<StreamChunk> TranscribeMicrophoneAsync(
            string provider,
            string modelName,
            string apiKey,
            string? endpoint = null,
            float silenceThreshold = 0.01f,
            int silenceDurationMs = 1000,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("提供商名称不能为空", nameof(provider));
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("模型名称不能为空", nameof(modelName));
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API密钥不能为空", nameof(apiKey));

            if (string.IsNullOrWhiteSpace(endpoint))
            {
                if (provider.ToLowerInvariant() == "aliyun")
                {
                    endpoint = "wss://dashscope.aliyuncs.com/api-ws/v1/realtime";
                }
                else
                {
                    throw new ArgumentException($"未知的提供商: {provider}，请手动指定 endpoint 参数");
                }
            }

            var config = new LLMProviderConfig(modelName, endpoint, apiKey, provider);

            // Forwards to the config overload above, which owns and disposes the microphone
            // source.
            await foreach (var chunk in TranscribeMicrophoneAsync(config, silenceThreshold, silenceDurationMs, cancellationToken))
            {
                yield return chunk;
            }
        }

        /// <summary>
        /// 创建实时转录会话（使用音频文件）
        /// </summary>
        /// <param name="audioFilePath">音频文件路径</param>
        /// <param name="config">模型配置</param>
        /// <returns>实时转录会话对象</returns>
        /// <exception cref="ArgumentException">参数错误时抛出</exception>
        [Obsolete("此方法已废弃，请使用 AudioAI.CreateTranscriptionSession 创建转录会话", error: false)]
        public static IRealtimeTranscriptionSession CreateTranscriptionSession(
            string audioFilePath,
            LLMProviderConfig config)
        {
            // Only builds the session. Nothing here starts or disposes it, so both are left to the
            // caller.
            EnsureInitialized();

            if (string.IsNullOrWhiteSpace(audioFilePath))
                throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));

            if (config == null)
                throw new ArgumentNullException(nameof(config));

            Logger.Info($"创建实时转录会话（音频文件模式）: {audioFilePath}");

            return new RealtimeTranscriptionSession(config, audioFilePath);
        }

        /// <summary>
        /// 创建实时转录会话（使用自定义音频源）
        /// </summary>
        /// <param name="config">模型配置</param>
        /// <param name="audioSource">自定义音频源</param>
        /// <returns>实时转录会话对象</returns>
        /// <exception cref="ArgumentNullException">参数为空时抛出</exception>
        [Obsolete("此方法已废弃，请使用 AudioAI.CreateTranscriptionSession 创建转录会话", error: false)]
        public static IRealtimeTranscriptionSession CreateTranscriptionSession(LLMProviderConfig config, IRealtimeAudioSource audioSource)
        {
            EnsureInitialized();

            if (config == null)
                throw new ArgumentNullException(nameof(config));
            if (audioSource == null)
                throw new ArgumentNullException(nameof(audioSource));

            Logger.Info("创建实时转录会话（自定义音频源）");
            return new RealtimeTranscriptionSession(config, audioSource);
        }

        /// <summary>
        /// 创建实时转录会话（使用麦克风）
        /// </summary>
        /// <param name="config">模型配置</param>
        /// <param name="silenceThreshold">静音阈值（0.0-1.0，默认0.01）</param>
        /// <param name="silenceDurationMs">静音持续时间（毫秒，默认1000）</param>
        /// <returns>实时转录会话对象</returns>
        [Obsolete("此方法已废弃，请使用 AudioAI.CreateTranscriptionSession 创建转录会话", error: false)]
        public static IRealtimeTranscriptionSession CreateTranscriptionSession(
            LLMProviderConfig config,
            float silenceThreshold = 0.01f,
            int silenceDurationMs = 1000)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            EnsureInitialized();

            Logger.Info("创建实时转录会话（麦克风模式）");
            // Unlike TranscribeMicrophoneAsync, this method does not dispose the microphone
            // source. Its lifetime goes with the returned session. Off Windows this call throws
            // PlatformNotSupportedException immediately, because this method is not an iterator.
            var audioSource = CreateMicrophoneAudioSource(silenceThreshold, silenceDurationMs);
            return new RealtimeTranscriptionSession(config, audioSource);
        }

        /// <summary>
        /// 创建实时转录会话（使用端点URL，便捷方法）
        /// </summary>
        /// <param name="provider">提供商名称（如：aliyun）</param>
        /// <param name="modelName">模型名称</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="endpoint">端点URL（可选）</param>
        /// <param name="silenceThreshold">静音阈值（默认0.01）</param>
        /// <param name="silenceDurationMs">静音持续时间（毫秒，默认1000）</param>
        /// <returns>实时转录会话对象</returns>
        [Obsolete("此方法已废弃，请使用 AudioAI.CreateTranscriptionSession 创建转录会话", error: false)]
        public static IRealtimeTranscriptionSession CreateTranscriptionSession(
            string provider,
            string modelName,
            string apiKey,
            string? endpoint = null,
            float silenceThreshold = 0.01f,
            int silenceDurationMs = 1000)
        {
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("提供商名称不能为空", nameof(provider));
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("模型名称不能为空", nameof(modelName));
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API密钥不能为空", nameof(apiKey));

            if (string.IsNullOrWhiteSpace(endpoint))
            {
                if (provider.ToLowerInvariant() == "aliyun")
                {
                    endpoint = "wss://dashscope.aliyuncs.com/api-ws/v1/realtime";
                }
                else
                {
                    throw new ArgumentException($"未知的提供商: {provider}，请手动指定 endpoint 参数");
                }
            }

            var config = new LLMProviderConfig(modelName, endpoint, apiKey, provider);
            // With a float and an int after the config, this resolves to the microphone overload,
            // not the audio-source one.
            return CreateTranscriptionSession(config, silenceThreshold, silenceDurationMs);
        }

        #endregion

        /// <summary>
        /// 关闭 Dorrinor.AI
        /// </summary>
        public static void Shutdown()
        {
            Logger.Info("开始关闭 Dorrinor.AI");
            try
            {
                // 清理所有模型客户端
                ModelClientFactory.Clear();

                lock (_initLock)
                {
                    // Reset under the same lock as Initialize, so it cannot interleave with a
                    // concurrent initialization. The Logger is not disabled here and keeps its
                    // current state.
                    _initialized = false;
                }

                Logger.Info("Dorrinor.AI 已成功关闭");
            }
            catch (Exception ex)
            {
                Logger.Error("关闭 Dorrinor.AI 时发生错误", ex);
                // If Clear threw, _initialized is still true, so the next call skips
                // initialization.
                throw;
            }
        }

        /// <summary>
        /// Returned only on Windows by CreateMicrophoneAudioSource. Captures the default microphone
        /// with NAudio at 16 kHz, 16-bit, mono in 100 ms buffers, and ends the stream once the level
        /// has stayed at or below silenceThreshold for longer than silenceDurationMs after speech.
        /// </summary>
        private sealed class MicrophoneAudioSource : IRealtimeAudioSource
        {
            private readonly float _silenceThreshold;
            private readonly int _silenceDurationMs;
            /// <summary>
            /// Unbounded, so the device thread never blocks. If the consumer falls behind, buffers
            /// pile up in memory rather than being dropped.
            /// </summary>
            private readonly Channel<byte[]> _buffers = Channel.CreateUnbounded<byte[]>();
            /// <summary>
            /// Created on enumeration, not in the constructor, so a source that is never read never
            /// opens the device.
            /// </summary>
            private NAudio.Wave.WaveInEvent? _waveIn;

            public MicrophoneAudioSource(float silenceThreshold, int silenceDurationMs)
            {
                _silenceThreshold = silenceThreshold;
                _silenceDurationMs = silenceDurationMs;
            }

            public async IAsyncEnumerable<byte[]> GetAudioChunksAsync(
                [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
            {
                // At 16000 samples per second, 2 bytes per sample, mono and 100 ms buffers, each
                // chunk is about 3200 bytes, or 1600 samples.
                _waveIn = new NAudio.Wave.WaveInEvent
                {
                    WaveFormat = new NAudio.Wave.WaveFormat(16000, 16, 1), // 16kHz, 16bit, 单声道
                    BufferMilliseconds = 100
                };
                // The device thread only copies each buffer into the channel, so recording never
                // waits on the session's sends.
                _waveIn.DataAvailable += (sender, e) => _buffers.Writer.TryWrite(e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
                // e.Exception is null on a normal stop, so the read loop ends quietly. A device
                // error instead makes the read loop throw that exception once the queued buffers
                // are drained.
                _waveIn.RecordingStopped += (sender, e) => _buffers.Writer.TryComplete(e.Exception);
                _waveIn.StartRecording();
                Logger.Info("🎤 麦克风录音已开始");

                // Starts false, so leading silence before any speech never ends the stream. Only
                // silence after speech counts.
                var isSpeaking = false;
                var lastSpeechTime = DateTime.Now;
                // Cancellation throws from the read, which the session reports as the end of speech.
                await foreach (var buffer in _buffers.Reader.ReadAllAsync(cancellationToken))
                {
                    // Yielded before the level check, so quiet trailing buffers still reach the
                    // session, including the one that triggers the end.
                    yield return buffer;

                    // 检测语音活动
                    if (CalculateAudioLevel(buffer, buffer.Length) > _silenceThreshold)
                    {
                        isSpeaking = true;
                        // The timer restarts on every loud buffer. It uses wall-clock time when
                        // each buffer is processed, not the audio's own duration, so a slow
                        // consumer can make the wait look shorter than the audio it covers.
                        lastSpeechTime = DateTime.Now;
                    }
                    else if (isSpeaking && (DateTime.Now - lastSpeechTime).TotalMilliseconds > _silenceDurationMs)
                    {
                        // Example: threshold 0.01 and 1000 ms. After the last loud buffer, the
                        // first quiet buffer processed more than 1000 ms later ends the stream. At
                        // real-time pace that is roughly the eleventh 100 ms quiet buffer.
                        Logger.Info("检测到语音结束");
                        // Ends only the enumeration. The device keeps recording into the channel
                        // until DisposeAsync stops it.
                        yield break;
                    }
                }
            }

            /// <summary>
            /// 计算音频音量：16 位小端采样的平均绝对值，归一化到 0-1
            /// </summary>
            private static float CalculateAudioLevel(byte[] buffer, int bytesRecorded)
            {
                float sum = 0;
                // Steps one 16-bit sample at a time. A trailing odd byte is skipped, and because
                // the divisor below uses integer division it is not counted either.
                for (int i = 0; i + 1 < bytesRecorded; i += 2)
                {
                    // Little-endian: low byte first, high byte shifted. Example: bytes 0x00,0x40
                    // give 16384, and 0x00,0xC0 give 0xC000, which the cast to short turns into
                    // -16384.
                    short sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                    // Widened to long first, because Math.Abs on short.MinValue (-32768) would
                    // throw OverflowException.
                    sum += Math.Abs((long)sample);
                }
                // Fewer than 2 bytes returns 0 and avoids dividing by zero. Example: the two
                // samples above give a sum of 32768, divided by 2 samples = 16384, divided by
                // 32768 = 0.5.
                return bytesRecorded < 2 ? 0 : sum / (bytesRecorded / 2) / 32768f;
            }

            public ValueTask DisposeAsync()
            {
                // 停止并释放录音设备
                if (_waveIn != null)
                {
                    _waveIn.StopRecording();
                    _waveIn.Dispose();
                    // Cleared so a second DisposeAsync skips the device calls.
                    _waveIn = null;
                }
                // Completes the writer even when recording never started, so a pending reader
                // ends. TryComplete returns false instead of throwing if RecordingStopped already
                // completed it.
                _buffers.Writer.TryComplete();
                return ValueTask.CompletedTask;
            }
        }

        /// <summary>
        /// 运行会话并返回 ASR 的流式识别结果（不返回原始音频数据）。
        /// </summary>
        private static async IAsyncEnumerable<StreamChunk> RunTranscriptionSessionAsync(
            RealtimeTranscriptionSession session,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Carries only recognized text to the consumer. Unbounded, so the session's event
            // handlers never wait on a slow reader.
            var channel = Channel.CreateUnbounded<StreamChunk>();
            // Resolves true on SpeechEnded, faults on Error, and is forced to false in the finally
            // below when the consumer stops early. Whichever Try call comes first wins, and later
            // ones are ignored.
            var completionSource = new TaskCompletionSource<bool>();

            // 订阅会话事件
            session.TranscriptionDelta += (sender, text) =>
            {
                // Empty text is dropped. Incremental deltas and final results are both emitted as
                // Answer chunks, so the consumer cannot tell them apart from the chunk type alone.
                if (string.IsNullOrEmpty(text))
                    return;
                channel.Writer.TryWrite(new StreamChunk(text, ChunkType.Answer));
            };

            session.TranscriptionReceived += (sender, text) =>
            {
                if (string.IsNullOrEmpty(text))
                    return;
                channel.Writer.TryWrite(new StreamChunk(text, ChunkType.Answer));
            };

            session.SpeechEnded += (sender, e) =>
            {
                Logger.Info("实时转录会话已结束");
                // Only releases the background wait. The channel stays open until the session has
                // been disposed.
                completionSource.TrySetResult(true);
            };

            session.Error += (sender, ex) =>
            {
                Logger.Error("实时转录会话发生错误", ex);
                // Faulting the completion source makes the background wait throw, and that
                // exception ends the consumer's stream.
                completionSource.TrySetException(ex);
            };

            // 在后台任务中启动会话
            var recording = Task.Run(async () =>
            {
                Exception? failure = null;
                try
                {
                    // Recording is started inside the task so the consumer can read chunks while
                    // audio is still being sent.
                    await session.StartRecordingAsync(cancellationToken);
                    await completionSource.Task;
                }
                catch (Exception ex)
                {
                    Logger.Error("实时转录任务异常", ex);
                    // Cancellation passes through unchanged. Every other exception, including one
                    // handed over by the Error event, is wrapped in DorrinorAIException with the
                    // original as the inner exception.
                    failure = ex as OperationCanceledException ?? (Exception)new DorrinorAIException($"实时转录失败: {ex.Message}", ex);
                }
                finally
                {
                    // The last transcripts arrive after SpeechEnded, so the session is disposed
                    // (which waits for them) before the writer completes. Completing the writer in
                    // finally is what lets the read loop below finish.
                    await session.DisposeAsync();
                    channel.Writer.Complete(failure);
                }
            }, cancellationToken);

            try
            {
                // 从通道读取结果并返回（不返回原始音频数据）
                await foreach (var chunk in channel.Reader.ReadAllAsync(cancellationToken))
                {
                    yield return chunk;
                }
            }
            finally
            {
                // Also runs when the consumer breaks out early or cancels: the wait above is ended,
                // the background task disposes the session, and this call disposes it when that
                // task never ran.
                completionSource.TrySetResult(false);
                // Waits for the background task to finish without rethrowing its exception,
                // because WhenAny returns the completed task instead of observing its fault. That
                // exception has already reached the consumer through the channel.
                await Task.WhenAny(recording);
                await session.DisposeAsync();
            }
        }

        internal static IRealtimeAudioSource CreateMicrophoneAudioSource(float silenceThreshold, int silenceDurationMs)
        {
            // The microphone path depends on NAudio's WaveInEvent, so other platforms are
            // rejected. There, callers must pass their own IRealtimeAudioSource.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("麦克风实时识别默认实现仅支持 Windows，请在非 Windows 环境提供自定义音频源。");
            }

            return new MicrophoneAudioSource(silenceThreshold, silenceDurationMs);
        }
    }
}
