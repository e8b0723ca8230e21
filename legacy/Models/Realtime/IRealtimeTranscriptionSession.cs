namespace Dorrinor.AI.Models.Realtime;

/// <summary>
/// 实时转写会话接口
/// 职责：管理音频采集 + 处理实时转写事件
/// </summary>
public interface IRealtimeTranscriptionSession : IAsyncDisposable
{
    /// <summary>
    /// 当前会话ID
    /// </summary>
    string SessionId { get; }

    /// <summary>
    /// 是否正在录音
    /// </summary>
    bool IsRecording { get; }

    /// <summary>
    /// 启动音频采集（麦克风录音）
    /// </summary>
    Task StartRecordingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 停止音频采集
    /// </summary>
    Task StopRecordingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 语音活动开始事件
    /// </summary>
    event EventHandler SpeechStarted;

    /// <summary>
    /// 语音活动结束事件
    /// </summary>
    event EventHandler SpeechEnded;

    /// <summary>
    /// 实时语音转写完成事件（返回转写文本）
    /// </summary>
    event EventHandler<string>? TranscriptionReceived;

    /// <summary>
    /// 实时语音转写增量事件（返回增量转写文本）
    /// </summary>
    event EventHandler<string>? TranscriptionDelta;

    /// <summary>
    /// 错误事件
    /// </summary>
    event EventHandler<Exception>? Error;

    /// <summary>
    /// 会话正常关闭
    /// </summary>
    event EventHandler? SessionClosed;
}
