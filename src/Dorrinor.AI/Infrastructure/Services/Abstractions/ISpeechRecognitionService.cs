using Dorrinor.AI.Models.Chat;

namespace Dorrinor.AI.Infrastructure.Services.Abstractions;

/// <summary>
/// Recognizes audio fetched from a URL rather than uploaded bytes; results arrive incrementally as
/// StreamChunk items, and language identification and inverse text normalization are both on unless
/// turned off.
/// </summary>
public interface ISpeechRecognitionService
{
    /// <summary>
    /// 流式音频转文字
    /// </summary>
    /// <param name="audioUrl">音频地址</param>
    /// <param name="contextText">上下文提示（可选）</param>
    /// <param name="enableLid">是否启用语种识别</param>
    /// <param name="enableItn">是否启用逆文本标准化</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>识别结果的流式响应</returns>
    IAsyncEnumerable<StreamChunk> StreamSpeechRecognitionAsync(
        string audioUrl,
        string? contextText = null,
        bool enableLid = true,
        bool enableItn = true,
        CancellationToken cancellationToken = default);
}
