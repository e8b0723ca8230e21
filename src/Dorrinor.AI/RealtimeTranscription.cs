using System;
using System.Threading.Tasks;

namespace Dorrinor.AI
{
    /// <summary>
    /// 实时语音转录功能处理类（完全解耦设计 v3.0）
    /// </summary>
    /// <remarks>
    /// <para><b>设计理念</b>：音频源 + 配置 = 转录会话</para>
    /// <para>所有业务需求都可以通过实现不同的 <see cref="Infrastructure.Services.Realtime.IRealtimeAudioSource"/> 来支持！</para>
    /// 
    /// <para><b>使用示例</b>：阿里云 qwen3-asr-flash-realtime 实时转录</para>
    /// <para><b>核心特点</b>：</para>
    /// <list type="bullet">
    /// <item>流式输入，实时返回识别结果（文本片段）</item>
    /// <item>未指定端点时仅支持 Aliyun 提供商</item>
    /// </list>
    /// 
    /// <para><b>使用示例</b>：</para>
    /// <code language="csharp">
    /// // 1. 从本地文件创建会话
    /// var config = new LLMProviderConfig
    /// {
    ///     Provider = "aliyun",
    ///     Url = "wss://dashscope.aliyuncs.com/api-ws/v1/realtime",
    ///     ApiKey = "your-api-key",
    ///     Name = "qwen3-asr-flash-realtime"
    /// };
    /// var session = await RealtimeTranscription.StartAsync("audio.wav", config);
    /// 
    /// // 2. 订阅事件，实时接收转录文本
    /// session.OnTranscription += (segment) => {
    ///     Console.WriteLine($"[句子{segment.SentenceId ?? 0}] {segment.Text}");
    ///     if (segment.IsFinal) {
    ///         Console.WriteLine("[句子完成]");
    ///     } else {
    ///         Console.WriteLine("  (正在识别中...)");
    ///     }
    /// };
    /// 
    /// // 3. 监听错误
    /// session.OnError += (ex) => Console.WriteLine($"错误: {ex.Message}");
    /// 
    /// // 4. 等待完成
    /// await session.WaitForCompletionAsync();
    /// </code>
    /// </remarks>
    [System.Obsolete("此类已废弃，请使用 AudioAI.TranscribeStreamAsync 或 AudioAI.CreateTranscriptionSession 进行实时转录")]
    public static class RealtimeTranscription
    {
        /// <summary>
        /// 从本地文件启动实时转录会话
        /// </summary>
        /// <param name="audioFilePath">本地音频文件路径</param>
        /// <param name="config">LLM 提供商配置</param>
        /// <returns>实时转录会话</returns>
        /// <exception cref="ArgumentException">当参数无效时抛出</exception>
        /// <exception cref="Infrastructure.Exceptions.DorrinorAIException">当会话创建失败时抛出</exception>
        /// <remarks>
        /// <para>此方法从本地文件创建会话。</para>
        /// <para>如需从其他来源获取音频，请使用 <see cref="StartAsync(Infrastructure.Services.Realtime.IRealtimeAudioSource,Models.Configuration.LLMProviderConfig)"/> 方法。</para>
        /// </remarks>
        public static async Task<Models.Realtime.IRealtimeTranscriptionSession> StartAsync(
            string audioFilePath,
            Models.Configuration.LLMProviderConfig config)
        {
            if (string.IsNullOrWhiteSpace(audioFilePath))
                throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            // The existence check runs outside the try block, so a missing file reaches the caller
            // as FileNotFoundException rather than being wrapped in DorrinorAIException.
            if (!System.IO.File.Exists(audioFilePath))
                throw new System.IO.FileNotFoundException("音频文件不存在", audioFilePath);

            try
            {
                Infrastructure.Logging.Logger.Info($"正在启动实时语音转录会话: {config.DisplayName}");

                // Building the session is the only step inside the try; anything it throws other
                // than DorrinorAIException is logged and wrapped below.
                var session = new Infrastructure.Services.Realtime.RealtimeTranscriptionSession(config, audioFilePath);

                // The session is created synchronously; this await completes at once and adds no
                // asynchronous work before the session is returned.
                await Task.CompletedTask;

                Infrastructure.Logging.Logger.Info($"实时语音转录会话启动成功，会话ID: {session.SessionId}");
                return session;
            }
            catch (Infrastructure.Exceptions.DorrinorAIException)
            {
                // SDK exceptions pass through unchanged so they are not wrapped a second time and
                // keep their own message.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the provider's display name and rethrown as
                // DorrinorAIException with the original as inner exception.
                Infrastructure.Logging.Logger.Error($"启动实时语音转录会话失败: {config.DisplayName}", ex);
                throw new Infrastructure.Exceptions.DorrinorAIException($"启动实时语音转录会话失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 从自定义音频源启动实时转录会话
        /// </summary>
        /// <param name="audioSource">实时音频源（由业务层实现 IRealtimeAudioSource 接口）</param>
        /// <param name="config">LLM 提供商配置</param>
        /// <returns>实时转录会话</returns>
        /// <exception cref="ArgumentException">当参数无效时抛出</exception>
        /// <exception cref="Infrastructure.Exceptions.DorrinorAIException">当会话创建失败时抛出</exception>
        /// <remarks>
        /// <para>SDK 专注于转录会话管理，不依赖任何特定的音频来源。</para>
        /// <para>业务层可以根据需求实现不同的音频源来支持任意场景。</para>
        /// </remarks>
        public static async Task<Models.Realtime.IRealtimeTranscriptionSession> StartAsync(
            Infrastructure.Services.Realtime.IRealtimeAudioSource audioSource,
            Models.Configuration.LLMProviderConfig config)
        {
            // Null checks sit outside the try so argument errors are never converted into
            // DorrinorAIException.
            if (audioSource == null)
                throw new ArgumentNullException(nameof(audioSource));
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            try
            {
                Infrastructure.Logging.Logger.Info($"正在启动实时语音转录会话: {config.DisplayName}");

                var session = new Infrastructure.Services.Realtime.RealtimeTranscriptionSession(config, audioSource);

                // As in the file overload, this await completes immediately; the session is built
                // synchronously from the caller's audio source.
                await Task.CompletedTask;

                Infrastructure.Logging.Logger.Info($"实时语音转录会话启动成功，会话ID: {session.SessionId}");
                return session;
            }
            catch (Infrastructure.Exceptions.DorrinorAIException)
            {
                // Same pass-through rule as the file overload: only non-SDK exceptions are
                // wrapped.
                throw;
            }
            catch (Exception ex)
            {
                Infrastructure.Logging.Logger.Error($"启动实时语音转录会话失败: {config.DisplayName}", ex);
                throw new Infrastructure.Exceptions.DorrinorAIException($"启动实时语音转录会话失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 从本地文件启动实时转录会话（兼容旧版本 API）
        /// </summary>
        /// <param name="audioFilePath">本地音频文件路径</param>
        /// <param name="provider">提供商名称（当前支持：aliyun）</param>
        /// <param name="modelName">模型名称（如：qwen3-asr-flash-realtime）</param>
        /// <param name="apiKey">API 密钥</param>
        /// <param name="endpoint">WebSocket 端点（可选，使用默认值）</param>
        /// <returns>实时转录会话</returns>
        /// <exception cref="ArgumentException">当参数无效时抛出</exception>
        /// <exception cref="Infrastructure.Exceptions.DorrinorAIException">当会话创建失败时抛出</exception>
        public static async Task<Models.Realtime.IRealtimeTranscriptionSession> StartAsync(
            string audioFilePath,
            string provider,
            string modelName,
            string apiKey,
            string endpoint = null)
        {
            if (string.IsNullOrWhiteSpace(audioFilePath))
                throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("提供商名称不能为空", nameof(provider));
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("模型名称不能为空", nameof(modelName));
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API 密钥不能为空", nameof(apiKey));

            // A null, empty or whitespace endpoint counts as missing and is filled from the
            // provider name; a supplied endpoint is used as given, for any provider.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                // Matching is case-insensitive, so "Aliyun" also resolves; any other provider
                // without an endpoint fails here with DorrinorAIException before a config is built or
                // anything is logged.
                endpoint = provider.ToLowerInvariant() switch
                {
                    "aliyun" => "wss://dashscope.aliyuncs.com/api-ws/v1/realtime",
                    _ => throw new Infrastructure.Exceptions.DorrinorAIException($"未知的提供商: {provider}，请手动指定 endpoint 参数")
                };
            }

            // Provider keeps the caller's original casing; only the lookup above lowercases it.
            var config = new Models.Configuration.LLMProviderConfig
            {
                Provider = provider,
                Url = endpoint,
                ApiKey = apiKey,
                Name = modelName
            };

            // Delegating repeats the path check and adds the file existence check, plus the shared
            // logging and exception wrapping.
            return await StartAsync(audioFilePath, config);
        }

        /// <summary>
        /// 从自定义音频源启动实时转录会话（兼容旧版本 API）
        /// </summary>
        /// <param name="audioSource">实时音频源</param>
        /// <param name="provider">提供商名称</param>
        /// <param name="modelName">模型名称</param>
        /// <param name="apiKey">API 密钥</param>
        /// <param name="endpoint">WebSocket 端点（可选）</param>
        /// <returns>实时转录会话</returns>
        public static async Task<Models.Realtime.IRealtimeTranscriptionSession> StartAsync(
            Infrastructure.Services.Realtime.IRealtimeAudioSource audioSource,
            string provider,
            string modelName,
            string apiKey,
            string endpoint = null)
        {
            if (audioSource == null)
                throw new ArgumentNullException(nameof(audioSource));
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("提供商名称不能为空", nameof(provider));
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("模型名称不能为空", nameof(modelName));
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API 密钥不能为空", nameof(apiKey));

            if (string.IsNullOrWhiteSpace(endpoint))
            {
                // Same default table as the file overload; keep the two in step when adding a
                // provider.
                endpoint = provider.ToLowerInvariant() switch
                {
                    "aliyun" => "wss://dashscope.aliyuncs.com/api-ws/v1/realtime",
                    _ => throw new Infrastructure.Exceptions.DorrinorAIException($"未知的提供商: {provider}，请手动指定 endpoint 参数")
                };
            }

            var config = new Models.Configuration.LLMProviderConfig
            {
                Provider = provider,
                Url = endpoint,
                ApiKey = apiKey,
                Name = modelName
            };

            // The audio-source overload applies the config null check, logging and wrapping.
            return await StartAsync(audioSource, config);
        }
    }
}
