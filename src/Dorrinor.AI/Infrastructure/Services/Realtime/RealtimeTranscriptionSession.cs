using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Models.Configuration;
using Dorrinor.AI.Models.Realtime;

namespace Dorrinor.AI.Infrastructure.Services.Realtime;

/// <summary>
/// 实时语音转录会话实现（仅支持阿里云实时语音转文字）
/// 使用WebSocket实时连接，支持流式音频输入和实时转录事件推送
/// </summary>
internal sealed class RealtimeTranscriptionSession : IRealtimeTranscriptionSession
{
    private readonly LLMProviderConfig _config;
    private readonly string _sessionId;
    private readonly IRealtimeAudioSource _audioSource;
    private readonly AliyunRealtimeClient _realtimeClient;

    private CancellationTokenSource? _streamCts;
    private Task? _streamTask;
    private bool _disposed;
    private bool _isRecording;
    private bool _speechRaised;

    /// <summary>
    /// 会话ID
    /// </summary>
    public string SessionId => _sessionId;

    /// <summary>
    /// 是否正在录音
    /// </summary>
    public bool IsRecording => _isRecording;

    /// <summary>
    /// 语音开始事件
    /// </summary>
    public event EventHandler? SpeechStarted;

    /// <summary>
    /// 语音结束事件
    /// </summary>
    public event EventHandler? SpeechEnded;

    /// <summary>
    /// 实时转录文本事件
    /// </summary>
    public event EventHandler<string>? TranscriptionReceived;

    /// <summary>
    /// 实时转录增量事件
    /// </summary>
    public event EventHandler<string>? TranscriptionDelta;

    /// <summary>
    /// 错误事件
    /// </summary>
    public event EventHandler<Exception>? Error;

    /// <summary>
    /// 会话关闭事件
    /// </summary>
    public event EventHandler? SessionClosed;

    /// <summary>
    /// 使用自定义音频源构造实时语音转录会话。
    /// </summary>
    public RealtimeTranscriptionSession(LLMProviderConfig config, IRealtimeAudioSource audioSource)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _audioSource = audioSource ?? throw new ArgumentNullException(nameof(audioSource));
        // Derived from the creation time in milliseconds, e.g. transcription_1700000000000; two
        // sessions made in the same millisecond share an ID.
        _sessionId = $"transcription_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

        // Only the Aliyun provider is accepted, compared case-insensitively; any other value fails
        // construction.
        if (config.Provider.Equals("Aliyun", StringComparison.OrdinalIgnoreCase))
        {
            _realtimeClient = new AliyunRealtimeClient(config);
            _realtimeClient.TranscriptionReceived += (_, text) => TranscriptionReceived?.Invoke(this, text);
            _realtimeClient.TranscriptionDelta += (_, text) => TranscriptionDelta?.Invoke(this, text);
            _realtimeClient.Error += (_, ex) => Error?.Invoke(this, ex);
        }
        else
        {
            throw new NotSupportedException($"提供商 '{config.Provider}' 不支持实时语音转录");
        }

        Logger.Info($"实时语音转录会话已创建: {_sessionId}");
    }

    /// <summary>
    /// 兼容旧构造函数：使用本地WAV文件作为流式音频源。
    /// </summary>
    public RealtimeTranscriptionSession(LLMProviderConfig config, string audioFilePath)
        : this(config, new AudioFileStreamer(audioFilePath, 3200, 1))
    {
    }

    /// <summary>
    /// 启动实时语音转录
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    public async Task StartRecordingAsync(CancellationToken cancellationToken = default)
    {
        // Repeated starts and starts after disposal are silently ignored rather than reported.
        if (_isRecording || _disposed)
        {
            return;
        }

        if (_realtimeClient == null)
        {
            throw new InvalidOperationException("实时客户端未初始化");
        }

        try
        {
            Logger.Info("🎤 开始实时语音转录...");

            // Connect happens before the token source exists, so a failed connect leaves
            // _isRecording false and no loop running; the exception is rethrown after Error fires.
            await _realtimeClient.ConnectAsync();

            _streamCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Reset so a restarted session raises SpeechStarted again on its first non-empty
            // chunk.
            _speechRaised = false;

            // Set before the loop starts, so a source that ends at once still leaves it cleared.
            _isRecording = true;

            // The loop runs detached and is awaited only by DisposeAsync; its failures surface only
            // through the Error event, never to the caller of StartRecordingAsync.
            _streamTask = Task.Run(() => StreamAudioAsync(_streamCts.Token), _streamCts.Token);

            Logger.Info("✅ 实时语音转录已启动");
        }
        catch (Exception ex)
        {
            Logger.Error("启动实时语音转录失败", ex);
            Error?.Invoke(this, ex);
            throw;
        }
    }

    /// <summary>
    /// 停止实时语音转录
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    public Task StopRecordingAsync(CancellationToken cancellationToken = default)
    {
        if (!_isRecording)
        {
            return Task.CompletedTask;
        }

        Logger.Info("🔇 停止实时语音转录...");

        // Cancellation only signals the loop; this returns without waiting for it to finish, so a
        // chunk may still be in flight.
        _streamCts?.Cancel();

        _isRecording = false;

        Logger.Info("✅ 实时语音转录已停止");
        return Task.CompletedTask;
    }

    /// <summary>
    /// 异步释放资源
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // Stopping first cancels the send loop, and the wait lets it end before the token
            // source, audio source and client are disposed below.
            await StopRecordingAsync();
            if (_streamTask != null)
            {
                await Task.WhenAny(_streamTask);
            }

            if (_streamCts != null)
            {
                _streamCts.Dispose();
                _streamCts = null;
            }

            // Async disposal is preferred when the source offers both interfaces.
            if (_audioSource is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync();
            }
            else if (_audioSource is IDisposable disposable)
            {
                disposable.Dispose();
            }

            if (_realtimeClient != null)
            {
                await _realtimeClient.DisposeAsync();
            }

            SessionClosed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Logger.Error("释放实时转录会话资源失败", ex);
        }
        finally
        {
            // Set in finally so a failure part-way through still marks the session disposed and a
            // second call returns at once.
            _disposed = true;
            Logger.Info($"实时语音转录会话已释放: {_sessionId}");
        }
    }

    /// <summary>
    /// 流式发送音频数据
    /// </summary>
    private async Task StreamAudioAsync(CancellationToken cancellationToken)
    {
        if (_realtimeClient == null)
        {
            return;
        }

        try
        {
            await foreach (var audioChunk in _audioSource.GetAudioChunksAsync(cancellationToken))
            {
                // Empty chunks are skipped so they neither count as the start of speech nor get
                // sent.
                if (audioChunk.Length == 0)
                {
                    continue;
                }

                if (!_speechRaised)
                {
                    _speechRaised = true;
                    SpeechStarted?.Invoke(this, EventArgs.Empty);
                }

                await _realtimeClient.SendAudioAsync(audioChunk);
            }

            // Reached when the source ends on its own, which also ends recording; SpeechEnded fires
            // only if at least one chunk was sent.
            _isRecording = false;
            NotifySpeechEnded();
        }
        catch (OperationCanceledException)
        {
            Logger.Info("实时语音转录音频发送被取消");
            NotifySpeechEnded();
        }
        catch (Exception ex)
        {
            Logger.Error("发送音频数据失败", ex);
            Error?.Invoke(this, ex);
        }
    }

    /// <summary>
    /// Pairs SpeechEnded with SpeechStarted: with no prior start it does nothing, and clearing the
    /// flag keeps it from firing twice.
    /// </summary>
    private void NotifySpeechEnded()
    {
        if (!_speechRaised)
        {
            return;
        }

        _speechRaised = false;
        SpeechEnded?.Invoke(this, EventArgs.Empty);
    }
}
