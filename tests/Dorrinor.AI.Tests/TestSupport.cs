/*
 * Shared helpers for all tests: a lazily started local server, files written to the temp folder (a
 * PNG, generated PCM and WAV audio, a throwaway service account key), and an audio source that
 * plays back fixed PCM.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dorrinor.AI.Infrastructure.Services.Realtime;
using Dorrinor.AI.Stubs;

// 日志开关、初始化与客户端缓存都是进程级静态状态，测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorrinor.AI.Tests;

/// <summary>
/// 进程内启动一次替身服务（127.0.0.1 上的空闲端口），供所有测试使用
/// </summary>
internal static class Server
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, and Lazy starts the server once, on first use. The
    /// trailing slash is trimmed so callers can append paths such as "/token".
    /// </summary>
    private static readonly Lazy<string> BaseUrl = new(() =>
        StandIn.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult().Urls.First().TrimEnd('/'));

    public static string Url => BaseUrl.Value;

    public static string WebSocketUrl => "ws" + Url.Substring("http".Length);

    /// <summary>一个无人监听的 127.0.0.1 端口（连接被拒绝）</summary>
    public static string ClosedPortUrl
    {
        get
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}";
        }
    }
}

/// <summary>
/// 测试自己写出的输入文件：PNG 图片、WAV 音频、Vertex AI 服务账号密钥
/// </summary>
internal static class Files
{
    /// <summary>1×1 像素的 PNG（67 字节）</summary>
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    public static string Write(string extension, byte[] content)
    {
        // A GUID in N format (32 hex digits, no dashes) keeps each file name unique.
        var path = Path.Combine(Path.GetTempPath(), $"dorrinor-{Guid.NewGuid():N}{extension}");
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// 16 kHz 单声道 16 位 PCM：静音 0.5 秒，音调 0.8 秒，静音 1.0 秒，音调 0.6 秒，静音 1.2 秒——两段正常说话音量（振幅 0.1）的“语音”
    /// </summary>
    public static byte[] TwoSegmentPcm()
    {
        var samples = new List<short>();
        void Silence(double seconds) => samples.AddRange(Enumerable.Repeat((short)0, (int)(16000 * seconds)));
        void Tone(double seconds)
        {
            // A 440 Hz sine at 0.1 of full scale, so peaks reach about ±3276.
            for (var i = 0; i < (int)(16000 * seconds); i++)
                samples.Add((short)(0.1 * short.MaxValue * Math.Sin(2 * Math.PI * 440 * i / 16000)));
        }

        // Total length is 0.5+0.8+1.0+0.6+1.2 = 4.1 s, i.e. 65,600 samples and 131,200 bytes.
        Silence(0.5); Tone(0.8); Silence(1.0); Tone(0.6); Silence(1.2);
        return samples.SelectMany(BitConverter.GetBytes).ToArray();
    }

    public static byte[] Wav(byte[] pcm, int sampleRate = 16000, short channels = 1)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // A 44-byte RIFF/WAVE header: the RIFF size counts the 36 header bytes after it plus the
        // data, and format 1 is PCM at 16 bits per sample. Byte rate and block align assume 2
        // bytes per sample, giving 32000 and 2 for the defaults.
        writer.Write("RIFF"u8); writer.Write(36 + pcm.Length); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write(channels);
        writer.Write(sampleRate); writer.Write(sampleRate * channels * 2); writer.Write((short)(channels * 2)); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(pcm.Length); writer.Write(pcm);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// 一次性的服务账号密钥文件：新生成的 RSA 私钥，token_uri 指向替身服务
    /// </summary>
    public static string VertexKey()
    {
        // A fresh 2048-bit key on each call, exported as PKCS#8 PEM for the private_key field.
        using var rsa = RSA.Create(2048);
        return Write(".json", JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["project_id"] = "stand-in-project",
            ["private_key_id"] = Guid.NewGuid().ToString("N"),
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "tester@stand-in-project.iam.gserviceaccount.com",
            ["client_id"] = "1234567890",
            ["token_uri"] = Server.Url + "/token"
        }));
    }
}

/// <summary>
/// 自定义音频源：以 100 ms 一块送出给定的 PCM 数据；staysOpen 时随后像麦克风一样等到取消为止
/// </summary>
internal sealed class PcmSource(byte[] pcm, bool staysOpen = false) : IRealtimeAudioSource
{
    public async IAsyncEnumerable<byte[]> GetAudioChunksAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // 3200 bytes is 1600 16-bit samples, i.e. 100 ms at 16 kHz mono; the last chunk may be
        // shorter.
        foreach (var chunk in pcm.Chunk(3200))
        {
            await Task.Delay(1);
            yield return chunk;
        }
        // Waiting on the token keeps the stream open until the consumer cancels, at which point
        // Task.Delay throws.
        if (staysOpen) await Task.Delay(Timeout.Infinite, cancellationToken);
    }

    /// <summary>
    /// Set by DisposeAsync so tests can check that the consumer disposed the source.
    /// </summary>
    public bool Disposed { get; private set; }

    public ValueTask DisposeAsync()
    {
        Disposed = true;
        return ValueTask.CompletedTask;
    }
}
