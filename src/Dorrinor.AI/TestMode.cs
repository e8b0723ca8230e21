namespace Dorrinor.AI;

/// <summary>
/// 测试模式
/// </summary>
public enum TestMode
{
    /// <summary>
    /// 推理模式（流式）
    /// </summary>
    ReasoningWithStream = 1,
    /// <summary>
    /// 推理模式（非流式）
    /// </summary>
    ReasoningWithoutStream = 2,
    /// <summary>
    /// 普通模式（流式）
    /// </summary>
    NormalWithStream = 3,
    /// <summary>
    /// 普通模式（非流式）
    /// </summary>
    NormalWithoutStream = 4
}
