/*
 * Reads a raw PCM file in fixed-size chunks and yields each chunk as a new array, pausing between
 * chunks so the consumer gets the audio at a controlled pace. The constructor checks the path
 * once. Each call to GetAudioChunksAsync opens the file again and reads it from the start.
 * DisposeAsync only sets a flag, which makes enumerations started afterwards yield nothing.
 */
using System.Runtime.CompilerServices;

namespace Dorrinor.AI.Infrastructure.Services.Realtime;

/// <summary>
/// 音频文件流式传输服务
/// 从PCM文件中读取并流式传输音频数据
/// </summary>
internal sealed class AudioFileStreamer : IRealtimeAudioSource
{
    private readonly string _audioFilePath;
    /// <summary>
    /// Not validated: 0 makes the first read return 0, so nothing is yielded. The default of 3200
    /// bytes is 16000 samples × 2 bytes × 0.1 s.
    /// </summary>
    private readonly int _chunkSize;
    private readonly int _delayMs;
    private bool _disposed;

    /// <summary>
    /// 创建音频文件流式传输服务
    /// </summary>
    /// <param name="audioFilePath">PCM音频文件路径</param>
    /// <param name="chunkSize">每次发送的字节数（默认3200字节 = 100ms at 16kHz mono 16-bit）</param>
    /// <param name="delayMs">每次发送之间的延迟（默认1ms，控制发送速度）</param>
    public AudioFileStreamer(string audioFilePath, int chunkSize = 3200, int delayMs = 1)
    {
        if (string.IsNullOrWhiteSpace(audioFilePath))
        {
            throw new ArgumentException("音频文件路径不能为空", nameof(audioFilePath));
        }

        // Existence is checked only here; if the file is removed later, the FileStream opened in
        // GetAudioChunksAsync throws.
        if (!File.Exists(audioFilePath))
        {
            throw new FileNotFoundException("音频文件不存在", audioFilePath);
        }

        _audioFilePath = audioFilePath;
        _chunkSize = chunkSize;
        _delayMs = delayMs;
    }

    /// <summary>
    /// 异步流式读取音频文件并返回音频数据块
    /// </summary>
    public async IAsyncEnumerable<byte[]> GetAudioChunksAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            yield break;
        }

        await using var fileStream = new FileStream(_audioFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        var fileInfo = new FileInfo(_audioFilePath);
        Logging.Logger.Info($"开始流式读取音频文件: {_audioFilePath}");
        Logging.Logger.Info($"文件大小: {fileInfo.Length / 1024.0:F2} KB");
        Logging.Logger.Info($"分块大小: {_chunkSize} 字节");
        Logging.Logger.Info($"发送延迟: {_delayMs} ms");

        var buffer = new byte[_chunkSize];
        var chunkCount = 0;
        var totalBytesRead = 0L;

        while (!cancellationToken.IsCancellationRequested)
        {
            // 读取音频数据块
            var bytesRead = await fileStream.ReadAsync(buffer.AsMemory(0, _chunkSize), cancellationToken);

            if (bytesRead == 0)
            {
                // 文件读取完毕
                Logging.Logger.Info($"音频文件读取完成 - 总共发送 {totalBytesRead} 字节，{chunkCount} 个数据块");
                yield break;
            }

            // 创建实际读取的大小的数据副本
            var audioData = new byte[bytesRead];
            Buffer.BlockCopy(buffer, 0, audioData, 0, bytesRead);

            totalBytesRead += bytesRead;
            chunkCount++;

            // 每100个数据块记录一次进度
            if (chunkCount % 100 == 0)
            {
                Logging.Logger.Info($"已发送 {chunkCount} 个数据块，共 {totalBytesRead / 1024.0:F2} KB");
            }

            yield return audioData;

            // 控制发送速度，模拟实时流
            if (_delayMs > 0)
            {
                try
                {
                    // Cancellation here ends the enumeration quietly, but cancellation during
                    // ReadAsync throws to the consumer.
                    await Task.Delay(_delayMs, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    Logging.Logger.Info("音频流式传输被取消");
                    yield break;
                }
            }
        }

        // Reached only when the token is already cancelled at the loop check.
        Logging.Logger.Info("音频流式传输被取消");
    }

    public ValueTask DisposeAsync()
    {
        // Only checked when an enumeration starts, so an enumeration already running keeps
        // reading.
        _disposed = true;
        return ValueTask.CompletedTask;
    }
}
