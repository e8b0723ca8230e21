namespace Dorrinor.AI.Models.Configuration;

/// <summary>
/// 协议类型
/// </summary>
public enum ModelProtocol
{
    /// <summary>
    /// OpenAI 协议
    /// </summary>
    OpenAI,

    /// <summary>
    /// 自定义协议
    /// </summary>
    Custom,

    /// <summary>
    /// Vertex AI 协议（Google Cloud）
    /// </summary>
    VertexAI
}
