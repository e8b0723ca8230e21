namespace Dorrinor.AI.Models.Chat;

/// <summary>
/// 流式响应块，包含内容和类型信息
/// </summary>
public class StreamChunk
{
    /// <summary>
    /// 内容文本
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// 内容类型
    /// </summary>
    public ChunkType Type { get; set; }
    
    /// <summary>
    /// 音频数据（仅当Type为TextToSpeech时）
    /// </summary>
    public string? AudioData { get; set; }

    /// <summary>
    /// 默认构造函数
    /// </summary>
    public StreamChunk() { }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="content">内容文本</param>
    /// <param name="type">内容类型</param>
    public StreamChunk(string content, ChunkType type)
    {
        // Content is assigned as given, so a null argument overrides the empty-string default.
        Content = content;
        // AudioData is left null by this constructor even when the type is TextToSpeech.
        Type = type;
    }
}
