/*
 * Streams 16 kHz PCM audio to a realtime speech service over a WebSocket and reports the
 * transcription events the server sends back. ConnectAsync opens the socket with a bearer header,
 * sends one session.update event that turns on input transcription and server-side voice
 * detection, and only then starts HandleMessagesAsync on a background task. That task joins text
 * frames into whole JSON messages and hands each one to ProcessMessage. Callers push audio through
 * SendAudioAsync, which wraps each packet in an append event; every outgoing event goes through
 * SendEventAsync and uses the one cancellation source. Completed transcripts are stored and raised
 * through TranscriptionReceived, partial ones through TranscriptionDelta, and failures from
 * sending, receiving, parsing or server error events through Error; DisposeAsync waits, closes,
 * cancels and logs the joined transcript.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services.Realtime;

/// <summary>
/// 阿里云 WebSocket 客户端
/// </summary>
internal sealed class AliyunRealtimeClient : IAsyncDisposable
{
    /// <summary>
    /// Supplies the endpoint, model name and API key, and is read only while connecting.
    /// </summary>
    private readonly LLMProviderConfig _config;
    private readonly ClientWebSocket _webSocket;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Start point for the elapsed seconds that GetTimestamp puts in front of log lines.
    /// </summary>
    private readonly DateTime _startTime;
    /// <summary>
    /// Written only by ProcessMessage on the receive task, and read by TranscriptionHistory and
    /// DisposeAsync.
    /// </summary>
    private readonly List<string> _transcriptions;
    private bool _disposed;
    /// <summary>
    /// Counts every packet passed to SendAudioAsync while the socket is open and is never reset;
    /// only packets 1 to 3 are logged in detail.
    /// </summary>
    private int _audioPacketCount;

    /// <summary>
    /// Raised on the receive task once per non-blank completed transcript, after the text has been
    /// added to the history.
    /// </summary>
    public event EventHandler<string>? TranscriptionReceived;
    /// <summary>
    /// Raised with partial text while a transcription is still in progress; these texts are not
    /// stored.
    /// </summary>
    public event EventHandler<string>? TranscriptionDelta;
    /// <summary>
    /// Raised instead of throwing for failures in sending audio, in the receive loop and in message
    /// handling, and for server "error" events, so callers must subscribe to learn about them.
    /// </summary>
    public event EventHandler<Exception>? Error;

    /// <summary>
    /// AsReadOnly wraps the live list rather than copying it, so the view a caller holds also shows
    /// transcripts added later.
    /// </summary>
    public IReadOnlyList<string> TranscriptionHistory => _transcriptions.AsReadOnly();

    public AliyunRealtimeClient(LLMProviderConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _webSocket = new ClientWebSocket();
        _cts = new CancellationTokenSource();
        _startTime = DateTime.Now;
        _transcriptions = new List<string>();
        _audioPacketCount = 0;
    }

    public async Task ConnectAsync()
    {
        try
        {
            // A blank Url falls back to the built-in endpoint; otherwise trailing slashes are
            // trimmed before "?model=" and the model name are appended.
            var baseUrl = string.IsNullOrWhiteSpace(_config.Url)
                ? $"wss://dashscope.aliyuncs.com/api-ws/v1/realtime?model={_config.Name}"
                : $"{_config.Url.TrimEnd('/')}?model={_config.Name}";

            // The header must be set before ConnectAsync because it goes out with the opening
            // handshake.
            _webSocket.Options.SetRequestHeader("Authorization", $"Bearer {_config.ApiKey}");

            Logger.Info($"{GetTimestamp()} 正在连接到阿里云实时API: {baseUrl}");
            await _webSocket.ConnectAsync(new Uri(baseUrl), _cts.Token);
            Logger.Info($"{GetTimestamp()} WebSocket连接成功");

            // The session is configured before the receive loop starts, so any reply that arrives
            // in between waits until the loop's first ReceiveAsync.
            await ConfigureSessionAsync();
            // Fire-and-forget: the loop catches its own exceptions and reports them through Error,
            // so nothing from it reaches the caller.
            _ = Task.Run(HandleMessagesAsync);
        }
        catch (Exception ex)
        {
            Logger.Error("WebSocket连接失败", ex);
            // The exception is rethrown after logging; the socket is left for DisposeAsync to
            // release.
            throw;
        }
    }

    private async Task ConfigureSessionAsync()
    {
        // The serializer keeps these property names as written, so the snake_case names are the
        // wire names. With server voice detection, 800 ms of silence ends a turn. create_response
        // is false, and ProcessMessage ignores the response events.
        var sessionConfig = new
        {
            type = "session.update",
            event_id = GenerateEventId(),
            session = new
            {
                modalities = new[] { "audio", "text" },
                voice = "Chelsie",
                input_audio_format = "pcm_16000hz_mono_16bit",
                output_audio_format = "pcm_24000hz_mono_16bit",
                enable_input_audio_transcription = true,
                input_audio_transcription_model = "gummy-realtime-v1",
                transcription_model = "gummy-realtime-v1",
                enable_turn_detection = true,
                turn_detection_type = "server_vad",
                turn_detection = new
                {
                    type = "server_vad",
                    threshold = 0.5,
                    prefix_padding_ms = 300,
                    silence_duration_ms = 800,
                    create_response = false,
                    interrupt_response = true
                },
                temperature = 0.8,
                max_response_output_tokens = "inf"
            }
        };

        await SendEventAsync(sessionConfig);
        Logger.Info($"{GetTimestamp()} 会话配置已发送（启用音频转录）");
    }

    public async Task SendAudioAsync(byte[] audioData)
    {
        // Audio sent before ConnectAsync or after the socket closes is dropped with only a log
        // line; no Error is raised.
        if (_webSocket.State != WebSocketState.Open)
        {
            Logger.Info($"WebSocket状态不是Open（当前状态：{_webSocket.State}），跳过发送音频数据");
            return;
        }

        try
        {
            _audioPacketCount++;
            if (_audioPacketCount <= 3)
            {
                // The value named hex holds the first 16 bytes as decimal numbers, because
                // string.Join prints each byte in decimal.
                var hex = audioData.Length >= 16
                    ? $"[{string.Join(", ", audioData[..16])}...]"
                    : $"[{string.Join(", ", audioData)}]";
                Logger.Info($"#{_audioPacketCount} 发送音频包: {audioData.Length}字节, 前16字节: {hex}");
            }

            // Audio travels as base64 inside a JSON text frame. A null array throws here and ends
            // up in Error, not with the caller.
            var audioBase64 = Convert.ToBase64String(audioData);
            var appendMessage = new
            {
                type = "input_audio_buffer.append",
                event_id = GenerateEventId(),
                audio = audioBase64
            };
            await SendEventAsync(appendMessage);
        }
        catch (Exception ex)
        {
            Logger.Error("发送音频数据失败", ex);
            // The failure is reported and swallowed, so the caller's send loop keeps going.
            Error?.Invoke(this, ex);
        }
    }

    private async Task SendEventAsync(object eventData)
    {
        var json = JsonSerializer.Serialize(eventData);
        // Matches the compact output of the default serializer, which has no spaces, so the large
        // base64 append events stay out of the log.
        if (!json.Contains("\"type\":\"input_audio_buffer.append\""))
        {
            Logger.Info($"{GetTimestamp()} 发送事件到服务器: {json}");
        }
        var buffer = Encoding.UTF8.GetBytes(json);
        // Each event goes out as one complete text frame; ClientWebSocket allows only one send at
        // a time, so calls that reach here must not overlap.
        await _webSocket.SendAsync(
            new ArraySegment<byte>(buffer),
            WebSocketMessageType.Text,
            true,
            _cts.Token);
    }

    private async Task HandleMessagesAsync()
    {
        var messageBuffer = new StringBuilder();
        // A server message larger than 8192 bytes arrives over several reads and is joined in
        // messageBuffer until EndOfMessage; the decoder keeps a character split across two reads.
        var buffer = new byte[8192];
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized to the most characters 8192 bytes can decode to, so GetChars can never overflow
        // this array.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

        Logger.Info($"{GetTimestamp()} 开始监听WebSocket消息...");

        try
        {
            // The server's reply to DisposeAsync's close ends this loop; a cancellation ends it
            // through OperationCanceledException, which is logged but not raised as Error.
            while (_webSocket.State == WebSocketState.Open && !_cts.Token.IsCancellationRequested)
            {
                var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // Passing EndOfMessage as flush empties the decoder at each message boundary,
                    // so no partial character carries over into the next message.
                    var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                    messageBuffer.Append(chars, 0, charCount);

                    if (result.EndOfMessage)
                    {
                        var message = messageBuffer.ToString();
                        messageBuffer.Clear();
                        // ProcessMessage catches its own exceptions, so one bad message does not
                        // end the loop; binary frames fall through both branches and are dropped.
                        ProcessMessage(message);
                    }
                }
                else if (result.MessageType == WebSocketMessageType.Close)
                {
                    var closeStatus = result.CloseStatus?.ToString() ?? "未知";
                    // The numeric close code is logged next to the enum name, for example
                    // "NormalClosure (1000)".
                    var closeStatusCode = result.CloseStatus.HasValue ? ((int)result.CloseStatus.Value).ToString() : "无";
                    var closeDescription = result.CloseStatusDescription ?? "无描述";
                    
                    Logger.Info($"{GetTimestamp()} WebSocket连接已关闭 - 状态码: {closeStatus} ({closeStatusCode}), 描述: {closeDescription}");
                    break;
                }
            }
            Logger.Info($"{GetTimestamp()} WebSocket消息循环结束 - 当前状态: {_webSocket.State}");
        }
        catch (OperationCanceledException)
        {
            Logger.Info($"{GetTimestamp()} WebSocket消息处理已取消");
        }
        catch (Exception ex)
        {
            Logger.Error($"{GetTimestamp()} WebSocket消息处理错误", ex);
            // Any other failure ends the loop for good; nothing restarts it.
            Error?.Invoke(this, ex);
        }
    }

    private void ProcessMessage(string message)
    {
        try
        {
            // The using releases the pooled memory behind JsonDocument once the message has been
            // handled.
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;

            // A message without a "type" property is ignored without logging.
            if (!root.TryGetProperty("type", out var typeElement))
            {
                return;
            }

            // A "type" that is not a string makes GetString throw, which is reported through the
            // catch below; a JSON null gives a null type that goes to the default case.
            var type = typeElement.GetString();

            // 重要事件打印（过滤心跳和中间状态）
            if (type is "error" or "session.created" or "session.updated" 
                or "conversation.item.input_audio_transcription.completed" 
                or "input_audio_buffer.speech_started" 
                or "input_audio_buffer.speech_stopped")
            {
                Logger.Info($"{GetTimestamp()} 收到事件: {type}");
            }

            switch (type)
            {
                case "error":
                    // An error event without an "error" object is only logged by the filter above
                    // and does not raise Error.
                    if (root.TryGetProperty("error", out var errorElement))
                    {
                        var errorCode = errorElement.TryGetProperty("code", out var codeElement) ? codeElement.GetString() : "未知错误码";
                        var errorMessage = errorElement.TryGetProperty("message", out var msgElement) ? msgElement.GetString() : "未知错误";
                        Logger.Error($"服务器错误 - 错误码: {errorCode}, 消息: {errorMessage}");
                        
                        // 打印完整的错误信息
                        Logger.Error($"完整错误信息: {message}");
                        
                        // 将错误通过事件传递
                        Error?.Invoke(this, new Exception($"[{errorCode}] {errorMessage}"));
                    }
                    break;

                case "conversation.item.input_audio_transcription.completed":
                    if (root.TryGetProperty("transcript", out var transcriptElement))
                    {
                        var text = transcriptElement.GetString();
                        // Blank transcripts are neither stored nor raised.
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            _transcriptions.Add(text);
                            Logger.Info($"{GetTimestamp()} 转录结果: {text}");
                            TranscriptionReceived?.Invoke(this, text);
                        }
                    }
                    break;

                case "conversation.item.input_audio_transcription.delta":
                    // 实时转录增量更新
                    string? deltaText = null;
                    
                    // 尝试从 delta 字段获取
                    if (root.TryGetProperty("delta", out var deltaElement))
                    {
                        deltaText = deltaElement.GetString();
                    }
                    // 尝试从 transcript 字段获取
                    else if (root.TryGetProperty("transcript", out var transcriptDeltaElement))
                    {
                        deltaText = transcriptDeltaElement.GetString();
                    }
                    
                    if (!string.IsNullOrWhiteSpace(deltaText))
                    {
                        TranscriptionDelta?.Invoke(this, deltaText);
                    }
                    else
                    {
                        // 调试：打印完整的delta事件结构
                        Logger.Info($"{GetTimestamp()} ⚠️ delta事件无有效内容: {message}");
                    }
                    break;

                case "input_audio_buffer.speech_started":
                    Logger.Info($"{GetTimestamp()} 检测到语音开始");
                    break;

                case "input_audio_buffer.speech_stopped":
                    Logger.Info($"{GetTimestamp()} 检测到语音结束");
                    break;

                case "session.created":
                    Logger.Info($"{GetTimestamp()} ✅ 会话已创建");
                    break;

                case "session.updated":
                    Logger.Info($"{GetTimestamp()} ✅ 会话配置已更新");
                    break;

                case "conversation.item.created":
                    Logger.Info($"{GetTimestamp()} ✅ 对话消息已创建");
                    break;

                case "response.output_item.done":
                case "response.created":
                case "response.output_item.added":
                case "response.content_part.done":
                case "response.content_part.added":
                    // 这些是响应生成事件，正常忽略
                    break;

                case "response.audio_transcript.delta":
                case "response.audio_transcript.done":
                case "response.audio.delta":
                case "response.audio.done":
                case "response.done":
                    // 音频转录和音频片段事件，正常忽略
                    break;

                case "input_audio_buffer.committed":
                    // 音频缓冲区已提交，正常忽略
                    break;

                // Any type not listed above, including a null one, is logged here and otherwise
                // ignored.
                default:
                    // 打印未知事件类型以便调试
                    Logger.Info($"{GetTimestamp()} ℹ️ 未知事件: {type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("处理消息失败", ex);
            Error?.Invoke(this, ex);
        }
    }

    private static string GenerateEventId()
    {
        // The id has millisecond resolution, so two events sent in the same millisecond, such as
        // back-to-back audio packets, share an id.
        return $"event_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
    }

    private string GetTimestamp()
    {
        // For example, 12.34 seconds after construction this yields "[+12.3s]".
        var elapsed = DateTime.Now - _startTime;
        return $"[+{elapsed.TotalSeconds:F1}s]";
    }

    public async ValueTask DisposeAsync()
    {
        // Once the finally block has set the flag, later calls return at once.
        if (_disposed) return;

        try
        {
            // 等待2秒让服务端处理完剩余的转录结果（避免截断音频末尾）
            await Task.Delay(2000);

            // The two-second wait above runs even when the socket is no longer open.
            if (_webSocket.State == WebSocketState.Open)
            {
                // Closing comes before cancelling: cancelling the receive loop's pending read
                // would abort the socket and skip the close handshake, whose reply ends that loop.
                await _webSocket.CloseAsync(
                    WebSocketCloseStatus.NormalClosure,
                    "Client closing",
                    CancellationToken.None);
            }
            // Cancelling after the close stops a receive that is still pending and any send still
            // using the token.
            _cts.Cancel();

            if (_transcriptions.Count > 0)
            {
                // Segments are joined with single spaces, for example "hello" and "world" become
                // "hello world".
                var fullTranscript = string.Join(" ", _transcriptions);
                Logger.Info("📄 完整转录文本:");
                Logger.Info(fullTranscript ?? "");
                Logger.Info($"(共 {_transcriptions.Count} 段音频片段)");
            }
        }
        catch (Exception ex)
        {
            // Errors while closing are logged but not thrown, so the finally block still releases
            // the socket and token source.
            Logger.Error("关闭WebSocket连接时出错", ex);
        }
        finally
        {
            // The socket is disposed only after the token has been cancelled, so a receive still
            // pending has already been told to stop.
            _webSocket.Dispose();
            _cts.Dispose();
            _disposed = true;
            Logger.Info($"{GetTimestamp()} WebSocket客户端已释放");
        }
    }
}
