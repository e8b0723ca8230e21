using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dorrinor.AI
{
    /// <summary>
    /// 语音识别功能处理类（完全解耦设计 v3.0）
    /// </summary>
    /// <remarks>
    /// <para><b>设计理念</b>：音频源 + 配置 = 识别结果</para>
    /// 
    /// <para><b>使用示例</b>：阿里云 qwen3-asr-flash 音频识别</para>
    /// 
    /// <para><b>使用示例</b>：</para>
    /// <code language="csharp">
    /// // 1. 创建配置
    /// var config = new LLMProviderConfig
    /// {
    ///     Provider = "aliyun",
    ///     Url = "https://dashscope-intl.aliyuncs.com/compatible-mode/v1/chat/completions",
    ///     ApiKey = "your-api-key",
    ///     Name = "qwen3-asr-flash"
    /// };
    ///
    /// // 2. 识别音频
    /// string text = await SpeechRecognition.TranscribeAsync("audio.mp3", config);
    ///
    /// Console.WriteLine($"识别结果: {text}");
    /// </code>
    /// </remarks>
    [System.Obsolete("此类已废弃，请使用 AudioAI.TranscribeAsync 进行音频识别")]
    public static class SpeechRecognition
    {
        /// <summary>
        /// 从音频文件识别（完全解耦设计）
        /// </summary>
        /// <param name="audioFilePath">音频文件路径</param>
        /// <param name="config">LLM提供商配置</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>识别的文本</returns>
        /// <exception cref="ArgumentException">当参数无效时抛出</exception>
        /// <exception cref="Infrastructure.Exceptions.DorrinorAIException">当识别失败时抛出</exception>
        /// <remarks>
        /// <para>此方法适用于本地音频文件场景。</para>
        /// </remarks>
        public static async Task<string> TranscribeAsync(
            string audioFilePath,
            Models.Configuration.LLMProviderConfig config,
            CancellationToken cancellationToken = default)
        {
            // Path and config are checked before the try block, so these errors reach the caller
            // as argument exceptions, not DorrinorAIException.
            if (string.IsNullOrWhiteSpace(audioFilePath))
                throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            try
            {
                Infrastructure.Logging.Logger.Info($"开始语音识别任务: {config.DisplayName}");
                // The factory supplies the client for this config; the token is passed only to the
                // transcription call.
                var client = Infrastructure.Services.SpeechRecognitionClientFactory.GetOrCreate(config);
                string result = await client.TranscribeAsync(audioFilePath, cancellationToken);
                Infrastructure.Logging.Logger.Info($"语音识别任务完成: {config.DisplayName}");
                return result;
            }
            catch (Infrastructure.Exceptions.DorrinorAIException)
            {
                // SDK exceptions pass through unchanged to avoid wrapping them twice.
                throw;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The caller's own cancellation passes through unwrapped.
                throw;
            }
            catch (Exception ex)
            {
                // Everything else is logged and rethrown as DorrinorAIException with the original
                // as inner exception.
                Infrastructure.Logging.Logger.Error($"语音识别任务失败: {config.DisplayName}", ex);
                throw new Infrastructure.Exceptions.DorrinorAIException($"语音识别失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 快速识别音频文件（使用指定的提供商和模型）
        /// </summary>
        /// <param name="audioFilePath">音频文件路径</param>
        /// <param name="provider">提供商名称</param>
        /// <param name="modelName">模型名称</param>
        /// <param name="apiKey">API 密钥</param>
        /// <param name="endpoint">API 端点（可选，使用默认值）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>识别的文本</returns>
        public static async Task<string> TranscribeAsync(
            string audioFilePath,
            string provider,
            string modelName,
            string apiKey,
            string endpoint = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(audioFilePath))
                throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("提供商名称不能为空", nameof(provider));
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("模型名称不能为空", nameof(modelName));
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API 密钥不能为空", nameof(apiKey));

            // A whitespace-only endpoint is treated as missing; a supplied one is used as given
            // for any provider.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                // These are HTTP endpoints, unlike the WebSocket defaults used for realtime
                // sessions; matching is case-insensitive, and an unknown provider without an
                // endpoint throws DorrinorAIException here, before any logging.
                endpoint = provider.ToLowerInvariant() switch
                {
                    "stepfun" => "https://api.stepfun.com/v1/audio/transcriptions",
                    "aliyun" => "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation",
                    _ => throw new Infrastructure.Exceptions.DorrinorAIException($"未知的提供商: {provider},请手动指定 endpoint 参数")
                };
            }

            var config = new Models.Configuration.LLMProviderConfig
            {
                Provider = provider,
                Url = endpoint,
                ApiKey = apiKey,
                Name = modelName
            };

            // The config overload re-validates the path and applies logging, wrapping and the
            // cancellation token.
            return await TranscribeAsync(audioFilePath, config, cancellationToken);
        }
    }
}
