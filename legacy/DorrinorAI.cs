/*
 * Static entry point that turns caller arguments into provider calls. It sets the process-wide
 * chat logging flag, builds realtime transcription sessions, and runs one-shot, streaming,
 * multimodal and speech recognition requests. Each request method checks its arguments, gets a
 * service for the given config from ServiceManager, logs a start entry, forwards the work and logs
 * completion. The Task-returning methods wrap failures in DorrinorAIException. The async iterators
 * let failures reach the consumer unwrapped. The string-based overloads build an LLMProviderConfig
 * and delegate to the config-based versions.
 */
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services;
using Dorrinor.AI.Models.Configuration;
using Dorrinor.AI.Models.Chat;
using NAudio.Wave;
using System.Runtime.CompilerServices;
using Dorrinor.AI.Models.Realtime;
using Dorrinor.AI.Infrastructure.Services.Realtime;

namespace Dorrinor.AI;

/// <summary>
/// DorrinorAI SDK 初始化入口
/// </summary>
public static class DorrinorAI
{
    /// <summary>
    /// 初始化 DorrinorAI SDK，配置运行时选项
    /// </summary>
    /// <param name="options">配置选项委托</param>
    public static void Initialize(Action<DorrinorAIOptions> options)
    {
        // A new options object is created on each call, so the callback starts from defaults every
        // time. Only EnableChatLogging is read back, into a static Logger flag, so a later
        // Initialize call overwrites it for every caller in the process. A null callback makes the
        // invocation below throw NullReferenceException.
        DorrinorAIOptions configuredOptions = new();
        options(configuredOptions);
        Logger.IsChatLoggingEnabled = configuredOptions.EnableChatLogging;
    }

    /// <summary>
    /// 启动实时语音转录会话
    /// </summary>
    /// <param name="model">音频模型配置</param>
    /// <param name="options">聊天选项</param>
    /// <returns>实时转录会话</returns>
    /// <exception cref="ArgumentNullException">当模型配置或选项为null时抛出</exception>
    /// <exception cref="DorrinorAIException">当启动会话失败时抛出</exception>
    public static async Task<IRealtimeTranscriptionSession> StartRealtimeTranscriptionAsync(
        LLMProviderConfig model,
        ChatOptions options)
    {
        // These checks sit outside the try, so ArgumentNullException is not wrapped. Because the
        // method is async, the exception is stored on the returned task and surfaces when that
        // task is awaited.
        if (model == null)
            throw new ArgumentNullException(nameof(model));
        if (options == null)
            throw new ArgumentNullException(nameof(options));

        try
        {
            Logger.Info($"正在启动实时语音转录会话: {model.DisplayName}");

            // The literals 0.01f and 1000 equal the default silenceThreshold and silenceDurationMs
            // of the overload that takes an audio source.
            var session = new RealtimeTranscriptionSession(model, 0.01f, 1000);
            // This completes synchronously, so the session is fully constructed before the task
            // returns. A constructor exception still reaches the caller through the returned task,
            // wrapped in DorrinorAIException.
            await Task.CompletedTask; // 保持异步方法签名一致性

            // SessionId is read after construction, and this line is inside the try, so any
            // exception from it is wrapped too.
            Logger.Info($"实时语音转录会话启动成功，会话ID: {session.SessionId}");
            return session;
        }
        catch (Exception ex)
        {
            // model was null-checked before the try, so the handler can read it without a null
            // check.
            Logger.Error($"启动实时语音转录会话失败: {model.DisplayName}", ex);
            // Every failure, including an existing DorrinorAIException, is wrapped again here. The
            // original is kept as InnerException.
            throw new DorrinorAIException($"启动实时语音转录会话失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 启动实时语音转录会话（使用自定义音频源）
    /// </summary>
    /// <param name="model">音频模型配置</param>
    /// <param name="options">聊天选项</param>
    /// <param name="audioSource">自定义音频输入源</param>
    /// <param name="silenceThreshold">静音阈值，默认0.01</param>
    /// <param name="silenceDurationMs">静音持续时间（毫秒），默认1000ms</param>
    /// <returns>实时转录会话</returns>
    /// <exception cref="ArgumentNullException">当模型配置、选项或音频源为null时抛出</exception>
    /// <exception cref="DorrinorAIException">当启动会话失败时抛出</exception>
    public static async Task<IRealtimeTranscriptionSession> StartRealtimeTranscriptionAsync(
        LLMProviderConfig model,
        ChatOptions options,
        IWaveIn audioSource,
        float silenceThreshold = 0.01f,
        int silenceDurationMs = 1000)
    {
        // The same pre-try validation applies here, with audioSource added. Argument exceptions
        // are not wrapped and arrive through the returned task.
        if (model == null)
            throw new ArgumentNullException(nameof(model));
        if (options == null)
            throw new ArgumentNullException(nameof(options));
        if (audioSource == null)
            throw new ArgumentNullException(nameof(audioSource));

        try
        {
            Logger.Info($"正在启动实时语音转录会话: {model.DisplayName} (自定义音频源)");

            // silenceThreshold and silenceDurationMs are passed on without range checks. A
            // negative value reaches the session constructor unchanged.
            var session = new RealtimeTranscriptionSession(model, audioSource, silenceThreshold, silenceDurationMs);
            await Task.CompletedTask; // 保持异步方法签名一致性

            Logger.Info($"实时语音转录会话启动成功，会话ID: {session.SessionId}");
            return session;
        }
        catch (Exception ex)
        {
            Logger.Error($"启动实时语音转录会话失败: {model.DisplayName}", ex);
            // Every exception is wrapped in a new DorrinorAIException, the same way as in the
            // overload above.
            throw new DorrinorAIException($"启动实时语音转录会话失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 使用指定模型进行多模态对话流式响应推理
    /// </summary>
    /// <param name="model">模型配置</param>
    /// <param name="messages">多模态消息列表</param>
    /// <param name="options">聊天选项</param>
    /// <returns>流式响应结果</returns>
    /// <exception cref="ArgumentNullException">当模型配置、消息列表或选项为null时抛出</exception>
    /// <exception cref="ArgumentException">当消息列表为空时抛出</exception>
    /// <exception cref="DorrinorAIException">当推理失败时抛出</exception>
    /// <exception cref="OperationCanceledException">当操作被取消时抛出</exception>
    public static async IAsyncEnumerable<StreamChunk> StreamMultimodalChatAsync(
        LLMProviderConfig model,
        List<MultimodalMessage> messages,
        ChatOptions options)
    {
        // This is an async iterator, so these checks run at the first MoveNextAsync, not at the
        // call. For example, calling it with an empty list and never enumerating throws nothing.
        if (model == null)
            throw new ArgumentNullException(nameof(model));
        if (messages == null || messages.Count == 0)
            throw new ArgumentException("Messages cannot be null or empty.", nameof(messages));
        if (options == null)
            throw new ArgumentNullException(nameof(options));

        Logger.Info($"开始AI多模态流式任务: {model.DisplayName}");

        // Any exception from service creation surfaces during enumeration without
        // DorrinorAIException wrapping, unlike ThinkAsync.
        var llmService = ServiceManager.GetOrCreateService(model);

        // 直接流式返回推理过程
        await foreach (var chunk in llmService.StreamMultimodalChatAsync(messages, options)
            .WithCancellation(options.CancellationToken))
        {
            // Chunks are passed on one by one as they arrive. WithCancellation hands
            // options.CancellationToken to the service's enumerator.
            yield return chunk;
        }

        // This runs only when the inner stream ends normally. A consumer break or an exception
        // skips it.
        Logger.Info($"AI多模态流式任务完成: {model.DisplayName}");
    }

    /// <summary>
    /// 使用指定模型進行语音识别流式转录
    /// </summary>
    /// <param name="model">模型配置</param>
    /// <param name="url">URL</param>
    /// <param name="contextText">参考上下文文本</param>
    /// <param name="enableLid">启用 LID（语种识别）</param>
    /// <param name="enableItn">启用ITN（反向文本归一化）</param>
    /// <param name="cancellationToken">取消标记</param>
    /// <returns>流式响应结果</returns>
    /// <exception cref="ArgumentNullException">当模型配置=null时抛出</exception>
    /// <exception cref="DorrinorAIException">当推理失败时抛出</exception>
    /// <exception cref="OperationCanceledException">当操作被取消时抛出</exception>
    public static async IAsyncEnumerable<StreamChunk> StreamSpeechRecognitionAsync(
        LLMProviderConfig model,
        string url = "",
        string? contextText = null,
        bool enableLid = true,
        bool enableItn = true,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Like the other iterators, this check is deferred until enumeration starts.
        if (model == null)
            throw new ArgumentNullException(nameof(model));

        Logger.Info($"开始AI语音识别任务: {model.DisplayName}");

        // The as cast gives null when the service for this config does not implement
        // ISpeechRecognitionService. That case becomes NotSupportedException and is not wrapped in
        // DorrinorAIException.
        var service = ServiceManager.GetOrCreateService(model) as Infrastructure.Services.Abstractions.ISpeechRecognitionService;
        if (service == null)
            throw new NotSupportedException("The selected provider does not support speech recognition.");

        // With EnumeratorCancellation, the token inside this body combines the parameter with any
        // token the consumer passes through WithCancellation, so either one cancels.
        // ConfigureAwait(false) lets the code after each await, including the completion log, run
        // off the caller's context.
        await foreach (var chunk in service.StreamSpeechRecognitionAsync(url, contextText, enableLid, enableItn, cancellationToken)
                                           .ConfigureAwait(false))
            yield return chunk;

        // This is logged only if the recognition stream completes normally.
        Logger.Info($"AI语音识别任务完成: {model.DisplayName}");
    }

    /// <summary>
    /// 使用指定模型获取推理结果
    /// </summary>
    /// <param name="prompt">问题或提示词</param>
    /// <param name="model">模型配置</param>
    /// <param name="useReasoningMode">是否使用推理模式</param>
    /// <param name="systemPrompt">系统提示词</param>
    /// <param name="temperature">温度参数</param>
    /// <param name="topP">Top P参数</param>
    /// <returns>推理结果，包含推理过程（如有）和最终答案</returns>
    public static async Task<ChatResult> ThinkAsync(
        string prompt,
        LLMProviderConfig model,
        bool useReasoningMode = false,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1)
    {
        // The prompt is checked before the model, and whitespace-only text counts as empty. For
        // example, "  " throws ArgumentException. Because this runs outside the try, the error is
        // not wrapped.
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("问题不能为空", nameof(prompt));

        if (model == null)
            throw new ArgumentNullException(nameof(model));

        try
        {
            Logger.Info($"开始AI推理任务: {model.DisplayName}, 推理模式: {useReasoningMode}");

            // Service creation is inside the try, so a failure here is logged and wrapped like a
            // chat failure.
            var llmService = ServiceManager.GetOrCreateService(model);
            // temperature and topP, both 0.1 by default, are forwarded with no range check.
            var result = await llmService.ChatAsync(prompt, systemPrompt, useReasoningMode, temperature, topP);

            Logger.Info($"AI推理任务完成: {model.DisplayName}");
            return result;
        }
        catch (DorrinorAIException)
        {
            // A bare throw keeps the original stack. A DorrinorAIException raised below passes
            // through without being logged here or wrapped a second time.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception type is logged with the model name and wrapped, with the
            // original kept as InnerException.
            Logger.Error($"AI推理任务失败: {model.DisplayName}", ex);
            throw new DorrinorAIException($"AI推理失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 使用指定端点和模型获取推理结果
    /// </summary>
    /// <param name="prompt">问题或提示词</param>
    /// <param name="endpoint">LLM服务端点URL</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API密钥（可为空）</param>
    /// <param name="provider">模型提供商名称</param>
    /// <param name="useReasoningMode">是否使用推理模式</param>
    /// <param name="systemPrompt">系统提示词</param>
    /// <param name="temperature">温度参数</param>
    /// <param name="topP">Top P参数</param>
    /// <returns>推理结果，包含推理过程（如有）和最终答案</returns>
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
        // prompt is not checked here. The delegated overload checks it after these three, so an
        // empty prompt together with an empty endpoint reports the endpoint.
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new ArgumentException("端点URL不能为空", nameof(endpoint));

        if (string.IsNullOrWhiteSpace(modelName))
            throw new ArgumentException("模型名称不能为空", nameof(modelName));

        if (string.IsNullOrWhiteSpace(provider))
            throw new ArgumentException("提供商名称不能为空", nameof(provider));

        // A null apiKey becomes an empty string. The constructor takes modelName, endpoint, apiKey
        // and provider, which is not the order of this method's parameters.
        var model = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);
        // Awaiting passes on the delegated overload's result and its exception wrapping unchanged.
        return await ThinkAsync(prompt, model, useReasoningMode, systemPrompt, temperature, topP);
    }

    /// <summary>
    /// 使用指定模型进行流式推理
    /// </summary>
    /// <param name="prompt">问题或提示词</param>
    /// <param name="model">模型配置</param>
    /// <param name="useReasoningMode">是否使用推理模式</param>
    /// <param name="systemPrompt">系统提示词</param>
    /// <param name="temperature">温度参数</param>
    /// <param name="topP">Top P参数</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="onTokenReceived">令牌接收回调 - 让调用方能实时处理和检查原始数据块</param>
    /// <returns>推理结果流</returns>
    public static async IAsyncEnumerable<ChatResult> ThinkStreamAsync(
        string prompt,
        LLMProviderConfig model,
        bool useReasoningMode = false,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        Action<Models.Chat.StreamChunk>? onTokenReceived = null)
    {
        // These checks are deferred to the first MoveNextAsync because this is an iterator.
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("问题不能为空", nameof(prompt));

        if (model == null)
            throw new ArgumentNullException(nameof(model));

        Logger.Info($"开始AI流式推理任务: {model.DisplayName}, 推理模式: {useReasoningMode}");

        // The iterator has no try/catch, so exceptions from service creation or streaming reach
        // the consumer raw, unlike in ThinkAsync.
        var llmService = ServiceManager.GetOrCreateService(model);

        // 直接流式返回推理过程
        await foreach (var result in llmService.ChatStreamAsync(
            prompt, systemPrompt, useReasoningMode, temperature, topP, cancellationToken, onTokenReceived))
        {
            // Each ChatResult is yielded unchanged. onTokenReceived and the cancellation token
            // were handed to the service.
            yield return result;
        }

        // This is logged only when the stream ends normally.
        Logger.Info($"AI流式推理任务完成: {model.DisplayName}");
    }

    /// <summary>
    /// 使用指定端点和模型进行流式推理
    /// </summary>
    /// <param name="prompt">问题或提示词</param>
    /// <param name="endpoint">LLM服务端点URL</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API密钥（可为空）</param>
    /// <param name="provider">模型提供商名称</param>
    /// <param name="useReasoningMode">是否使用推理模式</param>
    /// <param name="systemPrompt">系统提示词</param>
    /// <param name="temperature">温度参数</param>
    /// <param name="topP">Top P参数</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="onTokenReceived">令牌接收回调 - 让调用方能实时处理和检查原始数据块</param>
    /// <returns>推理结果流</returns>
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
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        Action<Models.Chat.StreamChunk>? onTokenReceived = null)
    {
        // Like the other iterators, these checks also run at the first MoveNextAsync. prompt and
        // model are checked later, when the inner iterator starts.
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new ArgumentException("端点URL不能为空", nameof(endpoint));

        if (string.IsNullOrWhiteSpace(modelName))
            throw new ArgumentException("模型名称不能为空", nameof(modelName));

        if (string.IsNullOrWhiteSpace(provider))
            throw new ArgumentException("提供商名称不能为空", nameof(provider));

        // A null apiKey is normalized to an empty string here as well, before the config is built.
        var model = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);

        // cancellationToken here already includes any token the consumer supplied through
        // WithCancellation, so cancellation from either source reaches the inner call.
        await foreach (var result in ThinkStreamAsync(prompt, model, useReasoningMode,
                       systemPrompt, temperature, topP, cancellationToken, onTokenReceived))
        {
            // Results pass straight through. The inner call handles start and completion logging,
            // so nothing is logged here.
            yield return result;
        }
    }
}
