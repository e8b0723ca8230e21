/*
 * Stands in for a text-chat model by returning fixed results without any network call. ChatAsync
 * returns one finished result at once. ChatStreamAsync yields a reasoning-only item when reasoning
 * mode is on, then a final item with the answer and metrics, invoking the callback before each
 * yield. InputTokens is the prompt length in characters and the other metrics are constants;
 * systemPrompt, temperature, topP and thinkingLevel are not read.
 */
using System.Runtime.CompilerServices;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services.Clients;

/// <summary>
/// 纯文生文模型客户端(模拟实现),实现 ChatAsync 与 ChatStreamAsync 抽象方法。
/// </summary>
/// <param name="descriptor">模型描述符,包含 API 密钥、模型名称等配置。</param>
internal sealed class TextModelClient(ModelDescriptor descriptor) : ModelClientBase(descriptor)
{
    /// <summary>
    /// 发送聊天请求并获取完整响应(非流式)。
    /// </summary>
    /// <param name="prompt">用户输入的提示文本。</param>
    /// <param name="systemPrompt">系统提示词。</param>
    /// <param name="useReasoningMode">是否使用推理模式(模拟实现中将用于生成推理内容)。</param>
    /// <param name="temperature">温度参数,控制输出的随机程度(0-2)。</param>
    /// <param name="topP">核采样参数,控制输出的概率分布截断。</param>
    /// <param name="thinkingLevel">思考级别,仅 Gemini 模型支持。</param>
    /// <returns>一个表示异步操作的任务,其结果为模拟的聊天响应。</returns>
    public override Task<ChatResult> ChatAsync(string prompt, string systemPrompt, bool useReasoningMode, double temperature, double topP,
        ThinkingLevel? thinkingLevel = null)
    {
        // The task completes synchronously; for a prompt "hello" InputTokens is 5 and OutputTokens
        // is always 50.
        return Task.FromResult(new ChatResult
        {
            Answer = $"[模拟响应] 这是来自 {Descriptor.DisplayName} 的回答",
            Reasoning = useReasoningMode ? "[模拟推理] 这是推理过程" : string.Empty,
            InputTokens = prompt.Length,
            OutputTokens = 50,
            FirstTokenLatency = 100,
            TotalDuration = TimeSpan.FromMilliseconds(500),
            TokensPerSecond = 100
        });
    }

    /// <summary>
    /// 发送聊天请求并获取流式响应(异步迭代)。
    /// </summary>
    /// <param name="prompt">用户输入的提示文本。</param>
    /// <param name="systemPrompt">系统提示词。</param>
    /// <param name="useReasoningMode">是否使用推理模式(模拟实现中将用于生成推理内容)。</param>
    /// <param name="temperature">温度参数,控制输出的随机程度(0-2)。</param>
    /// <param name="topP">核采样参数,控制输出的概率分布截断。</param>
    /// <param name="cancellationToken">用于取消流式请求的令牌。</param>
    /// <param name="onTokenReceived">令牌接收回调,在每个推理或回答片段生成时触发。</param>
    /// <param name="thinkingLevel">思考级别,仅 Gemini 模型支持。</param>
    /// <returns>一个 <see cref="IAsyncEnumerable{T}"/>,按顺序产生推理内容、回答内容和最终指标。</returns>
    public override async IAsyncEnumerable<ChatResult> ChatStreamAsync(
        string prompt,
        string systemPrompt,
        bool useReasoningMode,
        double temperature,
        double topP,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        Action<StreamChunk>? onTokenReceived,
        ThinkingLevel? thinkingLevel = null)
    {
        // With reasoning mode on, the stream has two items; otherwise it has one.
        if (useReasoningMode)
        {
            var reasoningChunk = new StreamChunk("[模拟推理] 这是推理过程", ChunkType.Reasoning);
            // The callback runs before the yield, so a callback listener sees the chunk before the
            // enumerator consumer does.
            onTokenReceived?.Invoke(reasoningChunk);
            yield return new ChatResult { Reasoning = reasoningChunk.Content };
            // This delay runs only when the consumer asks for the next item; cancelling the token,
            // including one passed via WithCancellation, throws here and ends the stream.
            await Task.Delay(100, cancellationToken);
        }

        var answerChunk = new StreamChunk($"[模拟响应] 这是来自 {Descriptor.DisplayName} 的流式回答", ChunkType.Answer);
        // No delay precedes the answer when reasoning mode is off, and the token is not checked on
        // this path.
        onTokenReceived?.Invoke(answerChunk);

        // The final item repeats the reasoning text, so it alone carries the whole response and
        // its metrics.
        yield return new ChatResult
        {
            Answer = answerChunk.Content,
            Reasoning = useReasoningMode ? "[模拟推理] 这是推理过程" : string.Empty,
            InputTokens = prompt.Length,
            OutputTokens = 50,
            FirstTokenLatency = 100,
            TotalDuration = TimeSpan.FromMilliseconds(500),
            TokensPerSecond = 100
        };
    }
}
