namespace Dorrinor.AI.Models.Chat;


/// <summary>
/// AI响应块的类型标识，用于区分不同类型的响应内容
/// </summary>
public enum ChunkType
{
    /// <summary>
    /// 未知类型
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// 推理内容（思考块）
    /// </summary>
    Reasoning,

    /// <summary>
    /// 回答内容
    /// </summary>
    Answer,

    /// <summary>
    /// 音频内容
    /// </summary>
    Audio
}
