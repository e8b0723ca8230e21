using System.Threading;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services.Abstractions;

/// <summary>
/// 模型客户端接口，定义与AI模型交互的统一接口
/// </summary>
interface IModelClient
{
    /// <summary>
    /// 普通聊天方法
    /// </summary>
    Task<ChatResult> ChatAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        ThinkingLevel? thinkingLevel = null);

    /// <summary>
    /// 流式聊天方法
    /// </summary>
    IAsyncEnumerable<ChatResult> ChatStreamAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        CancellationToken cancellationToken,
        Action<StreamChunk>? onTokenReceived,
        ThinkingLevel? thinkingLevel = null);
}
