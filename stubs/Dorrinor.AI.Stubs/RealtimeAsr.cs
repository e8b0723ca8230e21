// 替身服务（stand-in）：阿里云 DashScope 实时语音 WebSocket /api-ws/v1/realtime?model=...
// 协议：session.update → session.created / session.updated；input_audio_buffer.append 携带 base64 PCM16 16 kHz 单声道音频。
// 服务端 VAD：每 100 ms 一帧；会话 turn_detection.threshold（0~1）是检测灵敏度，越高要求的声音越响：帧的 RMS 电平（0~1）
// 超过 threshold / 50（0.5 → 0.01，即麦克风静音阈值的默认值）即为语音；语音后静音达到
// silence_duration_ms 时该段结束。与真实服务一样，一段的转写（delta / completed）只在收到结束它的静音之后
// （或客户端关闭、音频流结束时）才发送，并且识别需要时间：转写在该段时长的 20%（实时率 0.2）之后才发出。
// 转写文本由该段的序号、起点与时长计算得出（识别本身超出替身的范围）。
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Dorrinor.AI.Stubs;

internal sealed class RealtimeAsr
{
    private const int SampleRate = 16000;
    private const int FrameSamples = SampleRate / 10; // 100 ms

    private readonly WebSocket _socket;
    private const double RealTimeFactor = 0.2;

    private readonly List<short> _frame = new(FrameSamples);
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly List<Task> _recognitions = new();
    private double _threshold = 0.5;
    private int _silenceDurationMs = 800;
    private byte? _pendingByte;
    private long _framesSeen;
    private long? _speechStartMs;
    private long _lastSpeechEndMs;
    private int _segmentIndex;

    private RealtimeAsr(WebSocket socket) => _socket = socket;

    public static async Task HandleAsync(HttpContext context)
    {
        var model = context.Request.Query["model"].ToString();
        // Apart from the error-triggering keys checked below, only the presence of a bearer key is
        // checked here, whereas the real DashScope service rejects keys it does not recognise.
        if (string.IsNullOrEmpty(model) || StandIn.BearerKey(context) == null)
        {
            context.Response.StatusCode = string.IsNullOrEmpty(model) ? 400 : 401;
            return;
        }
        if (StandIn.TryGetErrorStatus(model, out var status) || StandIn.TryGetErrorStatus(StandIn.BearerKey(context), out status))
        {
            context.Response.StatusCode = status;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await new RealtimeAsr(socket).RunAsync(model);
    }

    private async Task RunAsync(string model)
    {
        await SendAsync(new JsonObject
        {
            ["type"] = "session.created",
            ["session"] = new JsonObject { ["id"] = "sess_" + Guid.NewGuid().ToString("N"), ["model"] = model }
        });

        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        while (_socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
            }
            catch (WebSocketException)
            {
                return;
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                // 客户端关闭即音频流结束：结束仍在进行的语音段
                await EndSegmentAsync(_framesSeen * 100);
                await Task.WhenAll(_recognitions);
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                return;
            }

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;

            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            await HandleEventAsync(text);
        }
    }

    private async Task HandleEventAsync(string text)
    {
        JsonNode? evt;
        try
        {
            evt = JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            await SendErrorAsync("invalid_json", "event is not JSON");
            return;
        }

        switch (evt?["type"]?.GetValue<string>())
        {
            case "session.update":
                var detection = evt["session"]?["turn_detection"];
                _threshold = detection?["threshold"]?.GetValue<double>() ?? _threshold;
                _silenceDurationMs = detection?["silence_duration_ms"]?.GetValue<int>() ?? _silenceDurationMs;
                await SendAsync(new JsonObject { ["type"] = "session.updated", ["session"] = evt["session"]!.DeepClone() });
                break;
            case "input_audio_buffer.append":
                byte[] audio;
                try
                {
                    audio = Convert.FromBase64String(evt["audio"]?.GetValue<string>() ?? string.Empty);
                }
                catch (FormatException)
                {
                    await SendErrorAsync("invalid_audio", "audio is not base64");
                    return;
                }
                await AppendAudioAsync(audio);
                break;
            default:
                await SendErrorAsync("invalid_event", $"unsupported event type: {evt?["type"]}");
                break;
        }
    }

    private async Task AppendAudioAsync(byte[] audio)
    {
        var index = 0;
        if (_pendingByte != null && audio.Length > 0)
        {
            await AddSampleAsync((short)(_pendingByte.Value | (audio[0] << 8)));
            _pendingByte = null;
            index = 1;
        }
        for (; index + 1 < audio.Length; index += 2)
        {
            await AddSampleAsync(BinaryPrimitives.ReadInt16LittleEndian(audio.AsSpan(index, 2)));
        }
        if (index < audio.Length) _pendingByte = audio[index];
    }

    private async Task AddSampleAsync(short sample)
    {
        _frame.Add(sample);
        if (_frame.Count < FrameSamples) return;

        var sumOfSquares = 0.0;
        foreach (var s in _frame) sumOfSquares += (double)s * s;
        var level = Math.Sqrt(sumOfSquares / _frame.Count) / 32768.0;
        _frame.Clear();

        var frameStartMs = _framesSeen * 100;
        _framesSeen++;

        if (level > _threshold / 50)
        {
            _lastSpeechEndMs = frameStartMs + 100;
            if (_speechStartMs == null)
            {
                _speechStartMs = frameStartMs;
                await SendAsync(new JsonObject { ["type"] = "input_audio_buffer.speech_started", ["audio_start_ms"] = frameStartMs });
            }
        }
        else if (_speechStartMs != null && frameStartMs + 100 - _lastSpeechEndMs >= _silenceDurationMs)
        {
            await EndSegmentAsync(_lastSpeechEndMs);
        }
    }

    private async Task EndSegmentAsync(long endMs)
    {
        if (_speechStartMs is not long startMs) return;
        _speechStartMs = null;
        _segmentIndex++;
        var itemId = $"item_{_segmentIndex}";
        var transcript = $"第{_segmentIndex}段语音：起点 {startMs / 1000.0:F1} 秒，时长 {(endMs - startMs) / 1000.0:F1} 秒";

        await SendAsync(new JsonObject { ["type"] = "input_audio_buffer.speech_stopped", ["audio_end_ms"] = endMs, ["item_id"] = itemId });
        await SendAsync(new JsonObject { ["type"] = "input_audio_buffer.committed", ["item_id"] = itemId });
        await SendAsync(new JsonObject { ["type"] = "conversation.item.created", ["item"] = new JsonObject { ["id"] = itemId, ["type"] = "message", ["role"] = "user" } });
        var previous = _recognitions.Count > 0 ? _recognitions[^1] : Task.CompletedTask;
        _recognitions.Add(RecognizeAsync(previous, _segmentIndex, itemId, transcript, TimeSpan.FromMilliseconds((endMs - startMs) * RealTimeFactor)));
    }

    /// <summary>
    /// 识别耗时之后发出转写；各段的转写按段的顺序发出
    /// </summary>
    private async Task RecognizeAsync(Task previous, int index, string itemId, string transcript, TimeSpan recognitionTime)
    {
        await Task.Delay(recognitionTime);
        await previous;
        await SendAsync(new JsonObject
        {
            ["type"] = "conversation.item.input_audio_transcription.delta",
            ["item_id"] = itemId,
            ["content_index"] = 0,
            ["delta"] = $"第{index}段语音"
        });
        await SendAsync(new JsonObject
        {
            ["type"] = "conversation.item.input_audio_transcription.completed",
            ["item_id"] = itemId,
            ["content_index"] = 0,
            ["transcript"] = transcript
        });
    }

    private Task SendErrorAsync(string code, string message) => SendAsync(new JsonObject
    {
        ["type"] = "error",
        ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = code, ["message"] = message }
    });

    private async Task SendAsync(JsonObject evt)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (_socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
            evt["event_id"] = "event_" + Guid.NewGuid().ToString("N");
            await _socket.SendAsync(Encoding.UTF8.GetBytes(evt.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // 客户端已断开：丢弃该事件
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
