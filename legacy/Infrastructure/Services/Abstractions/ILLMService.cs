using Dorrinor.AI.Models.Chat;

namespace Dorrinor.AI.Infrastructure.Services.Abstractions;

/// <summary>
/// LLM对话服务
/// </summary>
internal interface ILLMService : IDisposable
{
    /// <summary>
    /// 非流式对话
    /// </summary>
    /// <param name="prompt">用户输入</param>
    /// <param name="systemPrompt">系统提示词</param>
    /// <param name="useReasoningMode">是否开启推理模式</param>
    /// <param name="temperature">温度参数</param>
    /// <param name="topP">TopP参数</param>
    /// <returns><see cref="ChatResult"/></returns>
    Task<ChatResult> ChatAsync(string prompt, string systemPrompt,
        bool useReasoningMode, double temperature = 0.1, double topP = 0.1);
    /// <summary>
    /// 流式对话
    /// </summary>
    /// <param name="prompt">用户输入</param>
    /// <param name="systemPrompt">系统提示词</param>
    /// <param name="useReasoningMode">是否开启推理模式</param>
    /// <param name="temperature">温度参数</param>
    /// <param name="topP">TopP参数</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="onTokenReceived">Token回调（区分思考/正式回答）</param>
    /// <returns><see cref="ChatResult"/></returns>
    IAsyncEnumerable<ChatResult> ChatStreamAsync(string prompt, string systemPrompt,
        bool useReasoningMode, double temperature = 0.1, double topP = 0.1,
        CancellationToken cancellationToken = default,
        Action<StreamChunk>? onTokenReceived = null);

    /// <summary>
    /// 流式多模态对话
    /// </summary>
    /// <param name="messages">消息列表</param>
    /// <param name="options">选项</param>
    /// <returns><see cref="StreamChunk"/></returns>
    IAsyncEnumerable<StreamChunk> StreamMultimodalChatAsync(
        List<MultimodalMessage> messages,
        ChatOptions options);
}
