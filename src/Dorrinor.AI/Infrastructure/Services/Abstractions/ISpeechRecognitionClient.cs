using System.Threading;

namespace Dorrinor.AI.Infrastructure.Services.Abstractions;

/// <summary>
/// 语音识别客户端接口（Infrastructure 层）
/// - 定义通用语音识别方法
/// 
/// 作为Infrastructure层内部服务接口，通过范围限制为internal
/// 作用域：Dorrinor.AI程序集内部
/// </summary>
interface ISpeechRecognitionClient
{
    /// <summary>
    /// 转录音频文件
    /// </summary>
    /// <param name="audioFilePath">本地音频文件路径</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>转录文本</returns>
    Task<string> TranscribeAsync(string audioFilePath, CancellationToken cancellationToken = default);
}
