namespace Dorrinor.AI.Models.Configuration;

/// <summary>
/// 模型类型枚举
/// </summary>
public enum ModelType
{
    /// <summary>
    /// 文本模型
    /// </summary>
    Text = 0,

    /// <summary>
    /// 音频模型（ASR）
    /// </summary>
    Audio = 1,

    /// <summary>
    /// 多模态模型
    /// </summary>
    Multimodal = 2
}
