/*
 * Captures microphone audio, detects speech by its average amplitude, and forwards the audio to a
 * realtime speech-recognition client chosen by provider name, re-raising that client's transcripts
 * and errors as this session's own events. Audio arrives through the input device's DataAvailable
 * callback. Each chunk updates the speaking/silence state, then is either queued for in-order
 * sending or, when no client exists, buffered while speech lasts. Callers start recording to
 * connect the client and open the device, stop it to close the device, and dispose the session to
 * release both.
 */
using System;
using System.Text.Json;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Dorrinor.AI.Models.Realtime;
using Dorrinor.AI.Models.Configuration;
using Dorrinor.AI.Infrastructure.Logging;
using Microsoft.Extensions.Configuration;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace Dorrinor.AI.Infrastructure.Services.Realtime
{
    /// <summary>
    /// 语音转录会话实现
    /// </summary>
    internal class RealtimeTranscriptionSession : IRealtimeTranscriptionSession
    {
        private readonly LLMProviderConfig _model;
        private readonly string _sessionId;
        /// <summary>
        /// Stays null when the provider name matches neither supported value, which switches the
        /// session to buffering instead of streaming.
        /// </summary>
        private readonly IRealtimeAsrClient? _realtimeClient;
        private readonly IWaveIn _waveIn;
        private readonly float _silenceThreshold;
        private readonly int _silenceDurationMs;
        /// <summary>
        /// Local clock time of the last chunk whose level exceeded the threshold; silence length is
        /// measured from here.
        /// </summary>
        private DateTime _lastSpeechTime;
        /// <summary>
        /// True between a loud chunk and the first quiet chunk arriving more than
        /// _silenceDurationMs later.
        /// </summary>
        private bool _isSpeaking;
        private bool _isRecording;
        private bool _disposed;

        /// <summary>
        /// 会话ID
        /// </summary>
        public string SessionId => _sessionId;

        /// <summary>
        /// 是否正在录音
        /// </summary>
        public bool IsRecording => _isRecording;

        // 事件定义
        public event EventHandler? SpeechStarted;
        public event EventHandler? SpeechEnded;
        public event EventHandler<string>? TranscriptionReceived; // 最终转录（句子级）
        public event EventHandler<string>? TranscriptionDelta;    // 增量转录
        public event EventHandler<Exception>? Error;
        public event EventHandler? SessionClosed;

        /// <summary>
        /// 创建语音转录会话
        /// </summary>
        /// <param name="model">模型配置</param>
        /// <param name="silenceThreshold">静音检测阈值</param>
        /// <param name="silenceDurationMs">静音持续时间(毫秒)</param>
        public RealtimeTranscriptionSession(
            LLMProviderConfig model, 
            float silenceThreshold = 0.01f, 
            int silenceDurationMs = 1000)
            : this(model, CreateDefaultWaveIn(), silenceThreshold, silenceDurationMs)
        {
        }

        /// <summary>
        /// 创建语音转录会话（依赖注入版本，便于测试）
        /// </summary>
        /// <param name="model">模型配置</param>
        /// <param name="waveIn">音频输入设备</param>
        /// <param name="silenceThreshold">静音检测阈值</param>
        /// <param name="silenceDurationMs">静音持续时间(毫秒)</param>
        public RealtimeTranscriptionSession(
            LLMProviderConfig model, 
            IWaveIn waveIn, 
            float silenceThreshold = 0.01f, 
            int silenceDurationMs = 1000)
        {
            _model = model ?? throw new ArgumentNullException(nameof(model));
            _waveIn = waveIn ?? throw new ArgumentNullException(nameof(waveIn));
            // Suffix is Unix milliseconds at construction, so the id carries the creation instant.
            _sessionId = $"transcription_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            _silenceThreshold = silenceThreshold;
            _silenceDurationMs = silenceDurationMs;
            _lastSpeechTime = DateTime.Now;

            // 根据配置选择实时客户端实现
            if (model.Provider.Equals("Aliyun", StringComparison.OrdinalIgnoreCase))
            {
                _realtimeClient = new AliyunRealtimeClient(model);
            }
            else if (model.Provider.Equals("FunASR", StringComparison.OrdinalIgnoreCase))
            {
                _realtimeClient = new FunASRRealtimeClient(model);
            }
            
            // 订阅底层转录事件
            if (_realtimeClient != null)
            {
                // Each handler re-raises with this session as sender, so subscribers never see the
                // underlying client object.
                _realtimeClient.TranscriptionReceived += (sender, transcript) =>
                {
                    TranscriptionReceived?.Invoke(this, transcript);
                };
                _realtimeClient.TranscriptionDelta += (sender, delta) =>
                {
                    TranscriptionDelta?.Invoke(this, delta);
                };
                _realtimeClient.Error += (sender, ex) =>
                {
                    Error?.Invoke(this, ex);
                };
            }
            
            // 设置音频输入事件
            _waveIn.DataAvailable += OnAudioDataAvailable;

            Logger.Info($"语音转录会话已创建: {_sessionId}");
        }
        
        private static IWaveIn CreateDefaultWaveIn()
        {
            // At 16 kHz, 16-bit mono and 100 ms buffers, each full callback carries 16000 × 2 ×
            // 0.1 = 3200 bytes, matching the 16-bit little-endian parsing in CalculateAudioLevel.
            return new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1), // 16kHz, 16bit, 单声道
                BufferMilliseconds = 100
            };
        }

        /// <summary>
        /// Holds only the current utterance; it is cleared at each speech start and filled only
        /// when no realtime client exists.
        /// </summary>
        private readonly List<byte> _audioBuffer = new();
        /// <summary>
        /// Tail of the send chain; each new send awaits it, so chunks reach the client in capture
        /// order.
        /// </summary>
        private Task _sendTask = Task.CompletedTask;

        /// <summary>
        /// 处理音频数据可用事件
        /// </summary>
        private async void OnAudioDataAvailable(object? sender, WaveInEventArgs e)
        {
            // 计算音频音量
            float volume = CalculateAudioLevel(e.Buffer, e.BytesRecorded);
            
            // 检测语音活动
            if (volume > _silenceThreshold)
            {
                _lastSpeechTime = DateTime.Now;
                
                if (!_isSpeaking)
                {
                    _isSpeaking = true;
                    // Starts a fresh utterance so audio from before this speech never mixes into
                    // the buffer.
                    _audioBuffer.Clear();
                    Logger.Info("检测到语音开始");
                    SpeechStarted?.Invoke(this, EventArgs.Empty);
                }
            }
            else if (_isSpeaking)
            {
                // 检查静音持续时间
                var silenceDuration = (DateTime.Now - _lastSpeechTime).TotalMilliseconds;
                // With 100 ms buffers and the 1000 ms default, speech ends on the first quiet
                // chunk arriving more than a second after the last loud one, roughly the eleventh
                // quiet chunk.
                if (silenceDuration > _silenceDurationMs)
                {
                    _isSpeaking = false;
                    Logger.Info("检测到语音结束");
                    SpeechEnded?.Invoke(this, EventArgs.Empty);
                    
                    // 发送剩余音频数据
                    await SendAudioToRealtimeServiceAsync();
                }
            }

            // 将音频数据添加到缓冲区
            if (e.BytesRecorded > 0)
            {
                // Copies exactly BytesRecorded bytes so the queued send owns its data rather than
                // referencing the event's buffer.
                var audioData = new byte[e.BytesRecorded];
                Array.Copy(e.Buffer, audioData, e.BytesRecorded);
                
                if (_realtimeClient != null)
                {
                    // 实时模式：直接发送
                    // 注意：不能使用 await，因为这会阻塞 WaveIn 回调线程，导致录音停止
                    // 发送采用 fire-and-forget，每次发送先等待上一次发送完成，保证音频顺序
                    var previousSend = _sendTask;
                    // Task.Run keeps the capture callback from waiting on network I/O, while
                    // awaiting previousSend preserves order.
                    _sendTask = Task.Run(async () => 
                    {
                        try 
                        {
                            await previousSend;
                            await _realtimeClient.SendAudioAsync(audioData);
                        }
                        catch (Exception ex)
                        {
                            // Swallowing here keeps this task from faulting, so the next link's
                            // await previousSend does not throw and the chain keeps going.
                            Logger.Error("发送音频数据失败", ex);
                        }
                    });
                }
                else
                {
                    // 非实时模式：缓存
                    if (_isSpeaking)
                    {
                        // The chunk that ends speech is not stored, because _isSpeaking was
                        // already cleared above.
                        _audioBuffer.AddRange(audioData);
                    }
                }
            }
        }

        /// <summary>
        /// 计算音频音量
        /// </summary>
        private static float CalculateAudioLevel(byte[] buffer, int bytesRecorded)
        {
            float sum = 0;
            // Steps over 16-bit samples. An odd trailing byte is skipped by the inner check.
            for (int i = 0; i < bytesRecorded; i += 2)
            {
                if (i + 1 < bytesRecorded)
                {
                    // Assembles a little-endian sample, for example bytes 0x00, 0x80 give −32768.
                    short sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                    // Widening to long before Math.Abs avoids the overflow that Math.Abs would
                    // raise for short.MinValue.
                    sum += Math.Abs((long)sample);
                }
            }
            // This is the mean absolute sample scaled to 0–1. With fewer than two bytes, sum and
            // divisor are both zero, giving NaN, which never exceeds the threshold and so reads as
            // silence.
            return sum / (bytesRecorded / 2) / 32768f; // 归一化到0-1范围
        }

        /// <summary>
        /// 开始录音
        /// </summary>
        public async Task StartRecordingAsync(CancellationToken cancellationToken = default)
        {
            // Repeated starts are ignored while recording is already active.
            if (_isRecording)
            {
                return;
            }

            try
            {
                // 1. 先连接实时服务
                if (_realtimeClient != null)
                {
                    // Connecting first means no audio chunk is queued before the client can accept
                    // it.
                    await _realtimeClient.ConnectAsync();
                }
                
                // 2. 再开始录音
                // 这样可以确保连接建立期间不会产生音频数据
                _waveIn.StartRecording();
                // Set only after both steps succeed, so a failed start leaves the session
                // restartable.
                _isRecording = true;
                
                Logger.Info("🎤 语音转录已开始");
            }
            catch (Exception ex)
            {
                Logger.Error("启动语音转录失败", ex);
                // Error subscribers are notified before the exception is rethrown to the caller.
                await NotifyError(ex);
                throw;
            }
        }

        /// <summary>
        /// 停止录音
        /// </summary>
        public async Task StopRecordingAsync(CancellationToken cancellationToken = default)
        {
            if (!_isRecording)
            {
                return;
            }

            try
            {
                _waveIn.StopRecording();
                // Cleared only after the device stops without throwing. On failure, the session
                // still reports recording.
                _isRecording = false;
                
                Logger.Info("🔇 语音转录已停止");
            }
            catch (Exception ex)
            {
                Logger.Error("停止语音转录失败", ex);
                await NotifyError(ex);
                throw;
            }
        }

        /// <summary>
        /// 发送缓存的音频数据到实时服务
        /// </summary>
        private async Task SendAudioToRealtimeServiceAsync()
        {
            try
            {
                // An empty buffer ends the send here, with nothing passed to the client.
                if (_audioBuffer.Count == 0)
                {
                    Logger.Info("没有音频数据需要发送");
                    return;
                }

                if (_realtimeClient != null)
                {
                    // 发送剩余数据
                    await _realtimeClient.SendAudioAsync(_audioBuffer.ToArray());
                    // Cleared only after a successful send, so a failed send leaves the bytes in
                    // the buffer.
                    _audioBuffer.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("发送音频数据失败", ex);
                await NotifyError(ex);
            }
        }

        /// <summary>
        /// 通知错误
        /// </summary>
        private Task NotifyError(Exception ex)
        {
            try
            {
                // Handler exceptions are swallowed so error reporting never replaces the exception
                // the caller is about to rethrow.
                Error?.Invoke(this, ex);
            }
            catch
            {
                // 忽略事件处理中的异常
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Makes repeated disposal a no-op.
            if (_disposed) return;

            try
            {
                // 停止录音
                if (_isRecording)
                {
                    await StopRecordingAsync();
                }

                // 释放音频设备
                _waveIn?.Dispose();
                
                // 释放实时客户端
                if (_realtimeClient != null)
                {
                    // The client is released after the device, so no further chunks are queued
                    // toward a disposed client from new callbacks.
                    await _realtimeClient.DisposeAsync();
                }

                Logger.Info($"✅ 语音转录会话已释放: {_sessionId}");
            }
            catch (Exception ex)
            {
                Logger.Error("释放语音转录会话资源失败", ex);
            }
            finally
            {
                // Set in finally, so even a failed disposal is not retried.
                _disposed = true;
            }
        }
    }
}
