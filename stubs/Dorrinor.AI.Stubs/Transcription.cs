// 替身服务（stand-in）：阶跃星辰 /v1/audio/transcriptions（multipart：file、model、response_format）。
// 语音识别超出替身的范围，这里以由上传音频计算出的描述代替识别文本：WAV 给出采样率、声道数与时长，其他格式给出字节数。
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Dorrinor.AI.Stubs;

internal static class Transcription
{
    public static async Task HandleAsync(HttpContext context)
    {
        if (!context.Request.HasFormContentType)
        {
            await StandIn.WriteErrorAsync(context, 400, "expected multipart/form-data");
            return;
        }

        var form = await context.Request.ReadFormAsync();
        var file = form.Files["file"];
        var model = form["model"].ToString();
        if (file == null || string.IsNullOrEmpty(model))
        {
            await StandIn.WriteErrorAsync(context, 400, "file and model are required");
            return;
        }
        if (StandIn.TryGetErrorStatus(model, out var status))
        {
            await StandIn.WriteErrorAsync(context, status, $"stand-in error {status} (model)");
            return;
        }

        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        var text = Describe(buffer.ToArray());

        if (form["response_format"] == "text")
        {
            await context.Response.WriteAsync(text);
        }
        else
        {
            await context.Response.WriteAsJsonAsync(new JsonObject { ["text"] = text });
        }
    }

    /// <summary>
    /// 解析 WAV（RIFF/WAVE）的 fmt 与 data 块；不是 WAV 时只报告字节数
    /// </summary>
    internal static string Describe(byte[] audio)
    {
        var span = audio.AsSpan();
        if (audio.Length >= 12 && span[..4].SequenceEqual("RIFF"u8) && span[8..12].SequenceEqual("WAVE"u8))
        {
            int sampleRate = 0, channels = 0, bitsPerSample = 0;
            for (var offset = 12; offset + 8 <= audio.Length;)
            {
                var id = span.Slice(offset, 4);
                var size = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset + 4, 4));
                if (id.SequenceEqual("fmt "u8) && size >= 16)
                {
                    channels = BinaryPrimitives.ReadInt16LittleEndian(span.Slice(offset + 10, 2));
                    sampleRate = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset + 12, 4));
                    bitsPerSample = BinaryPrimitives.ReadInt16LittleEndian(span.Slice(offset + 22, 2));
                }
                else if (id.SequenceEqual("data"u8) && sampleRate > 0 && channels > 0 && bitsPerSample > 0)
                {
                    var dataSize = Math.Min(size, audio.Length - offset - 8);
                    var seconds = (double)dataSize / (sampleRate * channels * (bitsPerSample / 8));
                    return $"[WAV 音频：{sampleRate} Hz，{channels} 声道，时长 {seconds:F2} 秒]";
                }
                offset += 8 + size + (size & 1);
            }
        }
        return $"[音频：{audio.Length} 字节]";
    }
}
