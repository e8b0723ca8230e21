/*
 * Declares an internal, asynchronously disposable client contract that takes raw audio as byte
 * arrays and raises events carrying transcription text or exceptions.
 */
namespace Dorrinor.AI.Infrastructure.Services.Realtime;

/// <summary>
/// 实时语音识别客户端接口
/// </summary>
internal interface IRealtimeAsrClient : IAsyncDisposable
{
    event EventHandler<string> TranscriptionReceived;
    event EventHandler<string> TranscriptionDelta;
    event EventHandler<Exception> Error;

    Task ConnectAsync();
    Task SendAudioAsync(byte[] audioData);
}
