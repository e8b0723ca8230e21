using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dorrinor.AI.Models.Realtime;

/// <summary>
/// 实时转写会话接口
/// </summary>
public interface IRealtimeTranscriptionSession : IAsyncDisposable
{
    /// <summary>
    /// 会话ID
    /// </summary>
    string SessionId { get; }

    /// <summary>
    /// 是否正在录音
    /// </summary>
    bool IsRecording { get; }

    /// <summary>
    /// 开始录音并转写
    /// </summary>
    Task StartRecordingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 停止录音
    /// </summary>
    Task StopRecordingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 说话开始
    /// </summary>
    event EventHandler? SpeechStarted;

    /// <summary>
    /// 说话结束
    /// </summary>
    event EventHandler? SpeechEnded;

    /// <summary>
    /// 转写增量（实时部分结果）
    /// </summary>
    event EventHandler<string>? TranscriptionDelta;

    /// <summary>
    /// 转写完成
    /// </summary>
    event EventHandler<string>? TranscriptionReceived;

    /// <summary>
    /// 发生错误
    /// </summary>
    event EventHandler<Exception>? Error;

    /// <summary>
    /// 会话关闭
    /// </summary>
    event EventHandler? SessionClosed;
}
