namespace Dorrinor.AI.Models.Chat;

/// <summary>
/// 推理强度等级
/// </summary>
public enum ThinkingLevel
{
    /// <summary>
    /// 最小推理
    /// </summary>
    Minimal,

    /// <summary>
    /// 低推理
    /// </summary>
    Low,

    /// <summary>
    /// 中等推理
    /// </summary>
    Medium,

    /// <summary>
    /// 高推理
    /// </summary>
    High
}
