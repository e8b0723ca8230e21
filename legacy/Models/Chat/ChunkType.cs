namespace Dorrinor.AI.Models.Chat;

/// <summary>
/// 流式块类型
/// </summary>
public enum ChunkType
{
    /// <summary>
    /// 未知类型
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// 推理/思考过程
    /// </summary>
    Reasoning = 1,
    /// <summary>
    /// 最终回答
    /// </summary>
    Answer = 2,
    /// <summary>
    /// 纯音频响应
    /// </summary>
    Audio = 3
}
