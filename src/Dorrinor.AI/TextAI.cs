using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI;

/// <summary>
/// 文本AI静态类，提供文本对话功能
/// </summary>
public static class TextAI
{
    #region 非流式对话

    /// <summary>
    /// 发起文本对话请求（非流式）
    /// </summary>
    /// <param name="prompt">用户提问</param>
    /// <param name="model">模型配置对象</param>
    /// <param name="useReasoningMode">是否使用思考模式（默认为 false）</param>
    /// <param name="systemPrompt">系统提示词（用于设定模型角色和行为）</param>
    /// <param name="temperature">采样温度（0-2，默认 0.1，用于精准任务）</param>
    /// <param name="topP">核采样参数（0-1，默认 0.1，用于精准任务）</param>
    /// <param name="apiKey">API密钥（可选，为 null 时使用 model.Key）</param>
    /// <param name="thinkingLevel">推理级别（null 使用服务器默认，有设置则强制覆盖）</param>
    /// <returns>对话结果，包含 AI 的完整回复文本</returns>
    /// <exception cref="ArgumentException">参数验证失败时抛出</exception>
    /// <exception cref="ArgumentNullException">model 为 null 时抛出</exception>
    /// <exception cref="DorrinorAIException">API 调用失败时抛出</exception>
    public static async Task<ChatResult> AskAsync(
        string prompt,
        LLMProviderConfig model,
        bool useReasoningMode = false,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1,
        string? apiKey = null,
        ThinkingLevel? thinkingLevel = null)
    {
        // 参数验证
        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new ArgumentException("问题不能为空", nameof(prompt));
        }

        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        // Only DorrinorAIException leaves this block. Other failures are logged and wrapped, while
        // argument errors thrown above stay unwrapped. A DorrinorAIException is rethrown unchanged and
        // is not logged here.
        try
        {
            // 确保框架已初始化（兜底）
            DorrinorAI.EnsureInitialized();

            Logger.Info($"开始文本对话任务: {model.DisplayName}, 推理模式: {useReasoningMode}, 推理级别: {thinkingLevel}");

            // 使用ModelClientFactory获取客户端
            // 如果传入了 apiKey 参数，创建临时配置对象避免修改缓存的原始对象
            var effectiveConfig = apiKey != null
                ? new LLMProviderConfig(model.Name, model.Url, apiKey, model.Provider)
                : model;
            // A fresh config is built only when apiKey is non-null. An empty string still replaces
            // model.Key.
            var client = ModelClientFactory.GetOrCreate(effectiveConfig);

            // 调用API
            var result = await client.ChatAsync(
                prompt,
                systemPrompt,
                useReasoningMode,
                temperature,
                topP,
                thinkingLevel);

            Logger.Info($"文本对话任务完成: {model.DisplayName}");
            return result;
        }
        catch (DorrinorAIException)
        {
            // 直接重新抛出业务异常
            throw;
        }
        catch (Exception ex)
        {
            // The log names the model's display name, not the effective config, so an overridden
            // key is never written out.
            Logger.Error($"文本对话任务失败: {model.DisplayName}", ex);
            // The inner message is copied into the outer one, and the original exception is kept
            // as InnerException.
            throw new DorrinorAIException($"文本对话失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 发起文本对话请求（非流式，使用直接参数）
    /// </summary>
    /// <param name="prompt">用户提问</param>
    /// <param name="endpoint">API 端点 URL</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API 密钥（可为 null，用于需要认证的服务）</param>
    /// <param name="provider">供应商名称（如 "stepfun", "getman"）</param>
    /// <param name="useReasoningMode">是否使用思考模式（默认为 false）</param>
    /// <param name="systemPrompt">系统提示词（用于设定模型角色和行为）</param>
    /// <param name="temperature">采样温度（0-2，默认 0.1）</param>
    /// <param name="topP">核采样参数（0-1，默认 0.1）</param>
    /// <param name="thinkingLevel">推理级别（null 使用服务器默认，有设置则强制覆盖）</param>
    /// <returns>对话结果，包含 AI 的完整回复文本</returns>
    /// <exception cref="ArgumentException">参数验证失败时抛出</exception>
    /// <exception cref="DorrinorAIException">API 调用失败时抛出</exception>
    public static async Task<ChatResult> AskAsync(
        string prompt,
        string endpoint,
        string modelName,
        string apiKey,
        string provider,
        bool useReasoningMode = false,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1,
        ThinkingLevel? thinkingLevel = null)
    {
        // The prompt is not checked here. The model overload rejects an empty prompt and throws an
        // ArgumentException before any request.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentException("端点URL不能为空", nameof(endpoint));
        }

        if (string.IsNullOrWhiteSpace(modelName))
        {
            throw new ArgumentException("模型名称不能为空", nameof(modelName));
        }

        if (string.IsNullOrWhiteSpace(provider))
        {
            throw new ArgumentException("提供商名称不能为空", nameof(provider));
        }

        // 构建临时模型配置
        var model = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);
        // Null is passed as apiKey because the key is already inside the config built above. This
        // makes the inner call use that config without copying it again. A null apiKey becomes an
        // empty string in that config.
        return await AskAsync(prompt, model, useReasoningMode, systemPrompt, temperature, topP, null, thinkingLevel);
    }

    #endregion

    #region 流式对话

    /// <summary>
    /// 发起流式文本对话请求（Server-Sent Events）
    /// </summary>
    /// <param name="prompt">用户提问</param>
    /// <param name="model">模型配置对象</param>
    /// <param name="useReasoningMode">是否使用思考模式（默认为 false）</param>
    /// <param name="systemPrompt">系统提示词（用于设定模型角色和行为）</param>
    /// <param name="temperature">采样温度（0-2，默认 0.1）</param>
    /// <param name="topP">核采样参数（0-1，默认 0.1）</param>
    /// <param name="cancellationToken">取消令牌（用于中断流式请求）</param>
    /// <param name="onTokenReceived">可选的回调，每个令牌接收时触发（用于自定义桥梁处理）</param>
    /// <param name="apiKey">API密钥（可选，为 null 时使用 model.Key）</param>
    /// <param name="thinkingLevel">推理级别（null 使用服务器默认，有设置则强制覆盖）</param>
    /// <returns>IAsyncEnumerable，逐块返回对话结果</returns>
    /// <exception cref="ArgumentException">参数验证失败时抛出</exception>
    /// <exception cref="ArgumentNullException">model 为 null 时抛出</exception>
    /// <exception cref="DorrinorAIException">API 调用失败时抛出</exception>
    public static async IAsyncEnumerable<ChatResult> AskStreamAsync(
        string prompt,
        LLMProviderConfig model,
        bool useReasoningMode = false,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default,
        Action<StreamChunk>? onTokenReceived = null,
        string? apiKey = null,
        ThinkingLevel? thinkingLevel = null)
    {
        // 参数验证
        if (string.IsNullOrWhiteSpace(prompt))
        {
            // This is an async iterator, so these checks and everything below run only when
            // enumeration starts, not when the method is called.
            throw new ArgumentException("问题不能为空", nameof(prompt));
        }

        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        // 确保框架已初始化（兜底）
        DorrinorAI.EnsureInitialized();

        Logger.Info($"开始文本流式对话任务: {model.DisplayName}, 推理模式: {useReasoningMode}, 推理级别: {thinkingLevel}");

        // 如果传入了 apiKey 参数，创建临时配置对象避免修改缓存的原始对象
        var effectiveConfig = apiKey != null
            ? new LLMProviderConfig(model.Name, model.Url, apiKey, model.Provider)
            : model;
        // The fresh config is built only for a non-null apiKey. An empty string still counts as an
        // override.
        var client = ModelClientFactory.GetOrCreate(effectiveConfig);

        await foreach (var result in client.ChatStreamAsync(
            prompt,
            systemPrompt,
            useReasoningMode,
            temperature,
            topP,
            cancellationToken,
            onTokenReceived,
            thinkingLevel))
        {
            // C# forbids yield return inside a try block that has a catch clause, so the stream
            // cannot be wrapped the way AskAsync is. Client exceptions reach the caller as thrown.
            yield return result;
        }

        // This is reached only if the consumer enumerates to the end. An early break, a
        // cancellation or an exception skips this log line.
        Logger.Info($"文本流式对话任务完成: {model.DisplayName}");
    }

    /// <summary>
    /// 发起流式文本对话请求（使用直接参数）
    /// </summary>
    /// <param name="prompt">用户提问</param>
    /// <param name="endpoint">API 端点 URL</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API 密钥（可为 null，用于需要认证的服务）</param>
    /// <param name="provider">供应商名称（如 "stepfun", "getman"）</param>
    /// <param name="useReasoningMode">是否使用思考模式（默认为 false）</param>
    /// <param name="systemPrompt">系统提示词（用于设定模型角色和行为）</param>
    /// <param name="temperature">采样温度（0-2，默认 0.1）</param>
    /// <param name="topP">核采样参数（0-1，默认 0.1）</param>
    /// <param name="cancellationToken">取消令牌（用于中断流式请求）</param>
    /// <param name="onTokenReceived">可选的回调，每个令牌接收时触发（用于自定义桥梁处理）</param>
    /// <param name="thinkingLevel">推理级别（null 使用服务器默认，有设置则强制覆盖）</param>
    /// <returns>IAsyncEnumerable，逐块返回对话结果</returns>
    /// <exception cref="ArgumentException">参数验证失败时抛出</exception>
    /// <exception cref="DorrinorAIException">API 调用失败时抛出</exception>
    public static async IAsyncEnumerable<ChatResult> AskStreamAsync(
        string prompt,
        string endpoint,
        string modelName,
        string apiKey,
        string provider,
        bool useReasoningMode = false,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default,
        Action<StreamChunk>? onTokenReceived = null,
        ThinkingLevel? thinkingLevel = null)
    {
        // These checks are deferred until the first MoveNextAsync, like the prompt check in the
        // inner iterator.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentException("端点URL不能为空", nameof(endpoint));
        }

        if (string.IsNullOrWhiteSpace(modelName))
        {
            throw new ArgumentException("模型名称不能为空", nameof(modelName));
        }

        if (string.IsNullOrWhiteSpace(provider))
        {
            throw new ArgumentException("提供商名称不能为空", nameof(provider));
        }

        // A null apiKey is stored as an empty string. Null is then passed as the override below,
        // so this config is used as is.
        var model = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);

        // The token is forwarded explicitly. Because both overloads mark it with
        // EnumeratorCancellation, a token given through WithCancellation on the outer stream is
        // combined with it by the compiler.
        await foreach (var result in AskStreamAsync(
            prompt,
            model,
            useReasoningMode,
            systemPrompt,
            temperature,
            topP,
            cancellationToken,
            onTokenReceived,
            null,
            thinkingLevel))
        {
            yield return result;
        }
    }

    #endregion
}
