/*
 * Sends a local image and a question to a vision-capable chat model, returning the answer either
 * as one ChatResult or as a stream of results. Each string-parameter overload builds an
 * LLMProviderConfig from its arguments and forwards to the strongly typed overload. The OCR
 * methods call the typed analysis methods with fixed instructions and return only each result's
 * Answer text. The typed methods check their inputs, call DorrinorAI.EnsureInitialized, get a
 * client from ModelClientFactory, and pack the image into a marker-prefixed JSON string through
 * BuildMultimodalPrompt before calling the client.
 */
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Infrastructure.Exceptions;

namespace Dorrinor.AI;

/// <summary>
/// 图文理解（VLM）接口
/// </summary>
public static class ImageAI
{
    // ==================== 图文理解入口（强类型） ====================

    /// <summary>
    /// 用图片提问（图文理解，使用强类型 LLMProviderConfig）
    /// </summary>
    /// <param name="prompt">问题描述</param>
    /// <param name="imagePath">本地图片路径</param>
    /// <param name="model">模型配置</param>
    /// <param name="systemPrompt">系统提示词（可选）</param>
    /// <param name="temperature">采样温度</param>
    /// <param name="topP">核采样概率</param>
    /// <param name="apiKey">API 密钥（可选，不传则从 DorrinorAI.Configure() 全局获取）</param>
    /// <returns>对话结果</returns>
    public static async Task<ChatResult> AnalyzeAsync(
        string prompt,
        string imagePath,
        LLMProviderConfig model,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1,
        string? apiKey = null)
    {
        // The checks run in this order: prompt, path, file existence, then model. A null model
        // combined with a missing file therefore throws FileNotFoundException, not
        // ArgumentNullException.
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("问题不能为空", nameof(prompt));

        if (string.IsNullOrWhiteSpace(imagePath))
            throw new ArgumentException("图片路径不能为空", nameof(imagePath));

        // Only existence is checked here. The actual read happens later inside the try block, in
        // BuildMultimodalPrompt, so a read failure there is wrapped in DorrinorAIException.
        if (!File.Exists(imagePath))
            throw new FileNotFoundException($"图片文件不存在: {imagePath}", imagePath);

        if (model == null)
            throw new ArgumentNullException(nameof(model));

        // The try starts after validation, so argument and file-not-found errors reach the caller
        // as they are, not wrapped in DorrinorAIException.
        try
        {
            // 确保配置已初始化
            DorrinorAI.EnsureInitialized();

            // The log line includes the full image path as given by the caller.
            Logger.Info($"开始图文理解任务: {model.DisplayName}, 图片: {imagePath}");

            // A non-null apiKey, including an empty string, produces a new config that copies
            // Name, Url and Provider from model with that key substituted. A null apiKey passes
            // model through unchanged, so its own key is used.
            var client = ModelClientFactory.GetOrCreate(apiKey != null
                ? new Models.Configuration.LLMProviderConfig(model.Name, model.Url, apiKey, model.Provider)
                : model);
            // The whole file is read into memory and base64-encoded, which grows it by about 4/3.
            // For example, a 3 MB image becomes roughly 4 MB of prompt text.
            var messageContent = BuildMultimodalPrompt(prompt, imagePath);

            // Reasoning mode is always turned off for image analysis, whatever the model supports.
            var result = await client.ChatAsync(
                prompt: messageContent,
                systemPrompt: systemPrompt,
                useReasoningMode: false,
                temperature: temperature,
                topP: topP);

            Logger.Info($"图文理解任务完成: {model.DisplayName}");
            return result;
        }
        catch (DorrinorAIException)
        {
            // A DorrinorAIException from initialization or the client is rethrown as is, so it is
            // not wrapped a second time.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"图文理解任务失败: {model.DisplayName}", ex);
            // Any other exception is logged and wrapped, with its message appended to the prefix
            // and the original kept as the inner exception.
            throw new DorrinorAIException($"图文理解失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 用图片提问（图文理解，string 参数版本）
    /// </summary>
    /// <param name="prompt">问题描述</param>
    /// <param name="imagePath">本地图片路径</param>
    /// <param name="endpoint">端点URL</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API密钥（可为空）</param>
    /// <param name="provider">提供商名称</param>
    /// <param name="systemPrompt">系统提示词（可选）</param>
    /// <param name="temperature">采样温度</param>
    /// <param name="topP">核采样概率</param>
    /// <returns>对话结果</returns>
    public static async Task<ChatResult> AnalyzeAsync(
        string prompt,
        string imagePath,
        string endpoint,
        string modelName,
        string apiKey,
        string provider,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1)
    {
        // Only endpoint, model name and provider are checked here. Prompt, image path and file
        // existence are checked by the typed overload this one forwards to.
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new ArgumentException("端点URL不能为空", nameof(endpoint));
        if (string.IsNullOrWhiteSpace(modelName))
            throw new ArgumentException("模型名称不能为空", nameof(modelName));
        if (string.IsNullOrWhiteSpace(provider))
            throw new ArgumentException("提供商名称不能为空", nameof(provider));

        // 将 string 参数转换为 LLMProviderConfig
        var modelConfig = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);
        // No apiKey argument is passed, so the key inside modelConfig is used. A null apiKey has
        // already become an empty string.
        return await AnalyzeAsync(
            prompt, imagePath, modelConfig,
            systemPrompt, temperature, topP);
    }

    // ==================== 流式图文理解入口 ====================

    /// <summary>
    /// 流式版本：用图片提问并实时获取回答（使用强类型 LLMProviderConfig）
    /// </summary>
    /// <param name="prompt">问题描述</param>
    /// <param name="imagePath">本地图片路径</param>
    /// <param name="model">模型配置</param>
    /// <param name="systemPrompt">系统提示词（可选）</param>
    /// <param name="temperature">采样温度</param>
    /// <param name="topP">核采样概率</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="onTokenReceived">每个 token 到达时的回调</param>
    /// <param name="apiKey">API 密钥（可选，不传则从 DorrinorAI.Configure() 全局获取）</param>
    /// <returns>IAsyncEnumerable&lt;ChatResult&gt; 流式对话结果</returns>
    public static async IAsyncEnumerable<ChatResult> AnalyzeStreamAsync(
        string prompt,
        string imagePath,
        LLMProviderConfig model,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default,
        Action<StreamChunk>? onTokenReceived = null,
        string? apiKey = null)
    {
        // Because this is an async iterator, none of these checks run when the method is called.
        // They run on the first MoveNextAsync, so argument and file errors surface only when
        // enumeration starts.
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("问题不能为空", nameof(prompt));

        if (string.IsNullOrWhiteSpace(imagePath))
            throw new ArgumentException("图片路径不能为空", nameof(imagePath));

        if (!File.Exists(imagePath))
            throw new FileNotFoundException($"图片文件不存在: {imagePath}", imagePath);

        if (model == null)
            throw new ArgumentNullException(nameof(model));

        // 确保配置已初始化
        DorrinorAI.EnsureInitialized();

        // Initialization, logging and client lookup also run lazily, on the first step of
        // enumeration.
        Logger.Info($"开始图文理解流式任务: {model.DisplayName}, 图片: {imagePath}");

        var client = ModelClientFactory.GetOrCreate(apiKey != null
            ? new Models.Configuration.LLMProviderConfig(model.Name, model.Url, apiKey, model.Provider)
            : model);
        var messageContent = BuildMultimodalPrompt(prompt, imagePath);

        // EnumeratorCancellation means a token supplied through WithCancellation on the returned
        // stream arrives in cancellationToken, which is then forwarded to the client stream here.
        var streamEnumerator = client.ChatStreamAsync(
            prompt: messageContent,
            systemPrompt: systemPrompt,
            useReasoningMode: false,
            temperature: temperature,
            topP: topP,
            cancellationToken: cancellationToken,
            onTokenReceived: onTokenReceived).GetAsyncEnumerator();

        // A try block that contains yield return cannot have a catch clause. As a result, client
        // errors in the stream reach the caller unwrapped, unlike in AnalyzeAsync.
        try
        {
            while (await streamEnumerator.MoveNextAsync())
            {
                yield return streamEnumerator.Current;
            }
        }
        finally
        {
            // This disposal runs even when the consumer stops enumerating early or an exception
            // occurs, which releases the inner client stream.
            await streamEnumerator.DisposeAsync();
        }
        // The completion log is written only when the stream runs to its end. It is skipped after
        // an early stop or an error.
        Logger.Info($"图文理解流式任务完成: {model.DisplayName}");
    }

    /// <summary>
    /// 流式版本：用图片提问（string 参数版本）
    /// </summary>
    /// <param name="prompt">问题描述</param>
    /// <param name="imagePath">本地图片路径</param>
    /// <param name="endpoint">端点URL</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API密钥（可为空）</param>
    /// <param name="provider">提供商名称</param>
    /// <param name="systemPrompt">系统提示词（可选）</param>
    /// <param name="temperature">采样温度</param>
    /// <param name="topP">核采样概率</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="onTokenReceived">每个 token 到达时的回调</param>
    /// <returns>IAsyncEnumerable&lt;ChatResult&gt; 流式对话结果</returns>
    public static async IAsyncEnumerable<ChatResult> AnalyzeStreamAsync(
        string prompt,
        string imagePath,
        string endpoint,
        string modelName,
        string apiKey,
        string provider,
        string? systemPrompt = null,
        double temperature = 0.1,
        double topP = 0.1,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default,
        Action<StreamChunk>? onTokenReceived = null)
    {
        // As in the non-streaming version, these checks are deferred until the first
        // MoveNextAsync, because this method is also an iterator.
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new ArgumentException("端点URL不能为空", nameof(endpoint));
        if (string.IsNullOrWhiteSpace(modelName))
            throw new ArgumentException("模型名称不能为空", nameof(modelName));
        if (string.IsNullOrWhiteSpace(provider))
            throw new ArgumentException("提供商名称不能为空", nameof(provider));

        // 将 string 参数转换为 LLMProviderConfig
        var modelConfig = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);
        // The token is passed on explicitly, so cancellation reaches the inner iterator and,
        // through it, the client stream.
        var streamEnumerator = AnalyzeStreamAsync(
            prompt, imagePath, modelConfig,
            systemPrompt, temperature, topP,
            cancellationToken, onTokenReceived).GetAsyncEnumerator();

        try
        {
            while (await streamEnumerator.MoveNextAsync())
            {
                yield return streamEnumerator.Current;
            }
        }
        finally
        {
            // Disposing the inner iterator runs its own finally block, which in turn disposes the
            // client stream.
            await streamEnumerator.DisposeAsync();
        }
    }

    // ==================== OCR 文字识别 ====================

    /// <summary>
    /// 从图片中识别文字（OCR，使用强类型）
    /// </summary>
    /// <param name="imagePath">本地图片路径</param>
    /// <param name="model">模型配置</param>
    /// <param name="apiKey">API 密钥（可选，不传则从 DorrinorAI.Configure() 全局获取）</param>
    /// <returns>识别出的文字内容</returns>
    public static async Task<string> RecognizeTextAsync(string imagePath, LLMProviderConfig model, string? apiKey = null)
    {
        // The fixed prompt and system prompt ask the model for only the text in the image.
        // Temperature and topP are set to 0.1, the same as the AnalyzeAsync defaults.
        var result = await AnalyzeAsync(
            prompt: "请识别图片中的所有文字内容，直接输出文字，不需要任何解释或格式化。",
            imagePath: imagePath,
            model: model,
            systemPrompt: "你是一个专业的 OCR 文字识别助手，只需要输出图片中的文字内容，不需要任何额外说明。",
            temperature: 0.1,
            topP: 0.1,
            apiKey: apiKey);

        // Only Answer is returned; the rest of the ChatResult is dropped.
        return result.Answer;
    }

    /// <summary>
    /// 从图片中识别文字（OCR，string 版本）
    /// </summary>
    /// <param name="imagePath">本地图片路径</param>
    /// <param name="endpoint">端点URL</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API密钥（可为空）</param>
    /// <param name="provider">提供商名称</param>
    /// <returns>识别出的文字内容</returns>
    public static async Task<string> RecognizeTextAsync(string imagePath, string endpoint, string modelName, string apiKey, string provider)
    {
        // No emptiness checks on endpoint, model name or provider happen on this path. Only the
        // checks in the typed AnalyzeAsync apply: prompt, path, file existence and a non-null
        // config.
        var modelConfig = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);
        // No apiKey override is given, so the key stored in modelConfig, or an empty string for
        // null, is the one used.
        return await RecognizeTextAsync(imagePath, modelConfig);
    }

    /// <summary>
    /// 流式版本：直接返回识别的文字内容（使用强类型 LLMProviderConfig）
    /// </summary>
    /// <param name="imagePath">本地图片路径</param>
    /// <param name="model">模型配置</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="onTokenReceived">每个 token 到达时的回调</param>
    /// <param name="apiKey">API 密钥（可选，不传则从 DorrinorAI.Configure() 全局获取）</param>
    /// <returns>IAsyncEnumerable&lt;string&gt; 识别的文字内容</returns>
    public static async IAsyncEnumerable<string> RecognizeTextStreamAsync(
        string imagePath,
        LLMProviderConfig model,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default,
        Action<StreamChunk>? onTokenReceived = null,
        string? apiKey = null)
    {
        // This uses the same fixed instructions and sampling values as RecognizeTextAsync, but
        // with the streaming client call.
        var streamEnumerator = AnalyzeStreamAsync(
            prompt: "请识别图片中的所有文字内容，直接输出文字，不需要任何解释或格式化。",
            imagePath: imagePath,
            model: model,
            systemPrompt: "你是一个专业的 OCR 文字识别助手，只需要输出图片中的文字内容，不需要任何额外说明。",
            temperature: 0.1,
            topP: 0.1,
            cancellationToken: cancellationToken,
            onTokenReceived: onTokenReceived,
            apiKey: apiKey).GetAsyncEnumerator();

        try
        {
            while (await streamEnumerator.MoveNextAsync())
            {
                // Each streamed ChatResult yields its Answer. Whether that is a fragment or the
                // accumulated text is decided by the client's stream.
                yield return streamEnumerator.Current.Answer;
            }
        }
        finally
        {
            await streamEnumerator.DisposeAsync();
        }
    }

    /// <summary>
    /// 流式版本：直接返回识别的文字内容（string 版本）
    /// </summary>
    /// <param name="imagePath">本地图片路径</param>
    /// <param name="endpoint">端点URL</param>
    /// <param name="modelName">模型名称</param>
    /// <param name="apiKey">API密钥（可为空）</param>
    /// <param name="provider">提供商名称</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="onTokenReceived">每个 token 到达时的回调</param>
    /// <returns>IAsyncEnumerable&lt;string&gt; 识别的文字内容</returns>
    public static async IAsyncEnumerable<string> RecognizeTextStreamAsync(
        string imagePath,
        string endpoint,
        string modelName,
        string apiKey,
        string provider,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default,
        Action<StreamChunk>? onTokenReceived = null)
    {
        var modelConfig = new LLMProviderConfig(modelName, endpoint, apiKey ?? string.Empty, provider);
        // The token and callback are forwarded, and apiKey is left null, so the key in modelConfig
        // applies.
        var streamEnumerator = RecognizeTextStreamAsync(imagePath, modelConfig, cancellationToken, onTokenReceived).GetAsyncEnumerator();

        try
        {
            while (await streamEnumerator.MoveNextAsync())
            {
                yield return streamEnumerator.Current;
            }
        }
        finally
        {
            // This disposal releases the whole chain of inner iterators, even if the consumer
            // stops early.
            await streamEnumerator.DisposeAsync();
        }
    }

    // ==================== 内部实现 ====================

    /// <summary>
    /// 构建多模态消息：包含文字和图片
    /// </summary>
    private static string BuildMultimodalPrompt(string prompt, string imagePath)
    {
        // 读取图片并转为 base64
        var imageBytes = File.ReadAllBytes(imagePath);
        var base64Image = Convert.ToBase64String(imageBytes);

        // 获取图片 MIME 类型
        var mimeType = GetImageMimeType(imagePath);

        // 构建多模态消息 JSON
        var multimodalContent = System.Text.Json.JsonSerializer.Serialize(new object[]
        {
            new { type = "text", text = prompt },
            new { type = "image_url", image_url = new { url = $"data:{mimeType};base64,{base64Image}" } }
        });

        // 使用特殊标记标识这是多模态消息
        return "__MULTIMODAL__" + multimodalContent;
    }

    /// <summary>
    /// 根据文件扩展名获取 MIME 类型
    /// </summary>
    private static string GetImageMimeType(string imagePath)
    {
        // GetExtension returns the extension with its dot, or an empty string when there is none.
        // Lowercasing it lets "photo.JPG" match ".jpg".
        var extension = Path.GetExtension(imagePath).ToLowerInvariant();
        // Any extension not listed, including none, is labelled image/jpeg whatever the bytes are.
        // For example, "scan.tiff" is sent as image/jpeg.
        return extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "image/jpeg"
        };
    }
}
