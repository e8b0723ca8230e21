namespace Dorrinor.AI.Models.Chat;

/// <summary>
/// 聊天响应结果
/// </summary>
public class ChatResult
{
    /// <summary>思考内容（推理模型的推理过程）</summary>
    public string Reasoning { get; init; } = string.Empty;

    /// <summary>回答内容</summary>
    public string Answer { get; init; } = string.Empty;

    /// <summary>输入消耗的 Token 数</summary>
    public int InputTokens { get; init; }

    /// <summary>输出消耗的 Token 数</summary>
    public int OutputTokens { get; init; }

    /// <summary>思考消耗的 Token 数</summary>
    public int ReasoningTokens { get; init; }

    /// <summary>回答消耗的 Token 数</summary>
    public int AnswerTokens { get; init; }

    /// <summary>首字延迟 (TTFT) 毫秒</summary>
    public int FirstTokenLatency { get; init; }

    /// <summary>总耗时</summary>
    public TimeSpan TotalDuration { get; init; }

    /// <summary>输出生成速度 (Tokens/Second)</summary>
    public double TokensPerSecond { get; init; }

    /// <summary>
    /// 生成会话结束原因
    /// 例如 "stop", "length", "content_filter", "tool_calls", "unknown"
    /// </summary>
    public string? FinishReason { get; init; }
}
