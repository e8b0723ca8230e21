using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Models.Chat;

/// <summary>
/// 流式响应的数据块
/// </summary>
public class StreamChunk
{
    /// <summary>
    /// 内容
    /// 当 Type 为 Content / Reasoning 时，Content 包含文本内容
    /// 当 Type 为 AudioData 时，Content 为空（详见 AudioData）
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>音频数据（Base64 编码）。当 Type 为 AudioData 时有效。</summary>
    public string? AudioData { get; set; }

    /// <summary>块类型</summary>
    public ChunkType Type { get; set; }

    /// <summary>
    /// Content stays empty until it is set. Type keeps the enum default.
    /// </summary>
    public StreamChunk() { }

    /// <summary>
    /// Used for Content and Reasoning chunks. AudioData stays null.
    /// </summary>
    public StreamChunk(string content, ChunkType type)
    {
        Content = content;
        Type = type;
    }
}
