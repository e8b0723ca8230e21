using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;
using Dorrinor.AI.Models.Realtime;

namespace Dorrinor.AI.Tests;

public class AudioTests
{
    private static LLMProviderConfig Stepfun(string apiKey = "sk-test")
        => new("step-asr", Server.Url + "/v1/audio/transcriptions", apiKey, "Stepfun");

    private static LLMProviderConfig Realtime(string model = "qwen3-asr-flash-realtime")
        => new(model, Server.WebSocketUrl + "/api-ws/v1/realtime", "sk-test", "Aliyun");

    [Fact]
    public async Task TranscribeAsync_UploadsTheWavToStepfun()
    {
        // 48000 bytes of 16 kHz mono 16-bit audio at 32000 bytes per second is 1.5 s, hence "1.50
        // 秒" in the expected text.
        var wav = Files.Write(".wav", Files.Wav(new byte[16000 * 2 * 3 / 2], sampleRate: 16000));

        var text = await AudioAI.TranscribeAsync(wav, Stepfun());
        Assert.Equal("[WAV 音频：16000 Hz，1 声道，时长 1.50 秒]", text);

        var older = await SpeechRecognition.TranscribeAsync(wav, "stepfun", "step-asr", "sk-old", Server.Url + "/v1/audio/transcriptions");
        Assert.Equal(text, older);
    }

    [Fact]
    public async Task SpeechClients_AreSeparatePerKeyAndUnknownProvidersFail()
    {
        // 3200 bytes is 0.1 s of 16 kHz 16-bit mono audio.
        var wav = Files.Write(".wav", Files.Wav(new byte[3200]));
        await AudioAI.TranscribeAsync(wav, Stepfun());

        // Same model and endpoint with another key must fail, so a client cached for "sk-test"
        // must not be reused for this key.
        var refused = await Assert.ThrowsAsync<DorrinorAIException>(() => AudioAI.TranscribeAsync(wav, Stepfun("error-401")));
        Assert.Contains("401", refused.Message);

        var unknown = await Assert.ThrowsAsync<DorrinorAIException>(() =>
            AudioAI.TranscribeAsync(wav, new LLMProviderConfig("paraformer", "ws://127.0.0.1:10095", "", "FunASR")));
        Assert.Contains("不支持的语音识别提供商", unknown.Message);

        await Assert.ThrowsAsync<DorrinorAIException>(() => AudioAI.TranscribeAsync(wav, "whisper", "w1", "sk-test"));

        // A token that is already cancelled must stop the call before any result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AudioAI.TranscribeAsync(wav, Stepfun(), new CancellationToken(true)));
    }

    [Fact]
    public async Task TranscribeStreamAsync_YieldsEverySegmentIncludingTheLast()
    {
        var pcm = Files.Write(".pcm", Files.TwoSegmentPcm());

        var chunks = new List<StreamChunk>();
        await foreach (var chunk in AudioAI.TranscribeStreamAsync(pcm, Realtime()))
        {
            chunks.Add(chunk);
        }

        // The first tone starts after 0.5 s of silence and lasts 0.8 s. The second starts at 0.5 +
        // 0.8 + 1.0 = 2.3 s.
        Assert.Contains(chunks, c => c.Content.StartsWith("第1段语音：起点 0.5 秒，时长 0.8 秒"));
        Assert.Contains(chunks, c => c.Content.StartsWith("第2段语音：起点 2.3 秒"));
        Assert.All(chunks, c => Assert.Equal(ChunkType.Answer, c.Type));
    }

    [Fact]
    public async Task OlderTranscribeStreamAsync_YieldsEverySegmentIncludingTheLast()
    {
        var chunks = new List<string>();
        await foreach (var chunk in DorrinorAI.TranscribeStreamAsync(new PcmSource(Files.TwoSegmentPcm()), Realtime()))
        {
            chunks.Add(chunk.Content);
        }

        Assert.Contains(chunks, c => c.StartsWith("第1段语音"));
        Assert.Contains(chunks, c => c.StartsWith("第2段语音"));

        // This source never ends after its data, so leaving the loop early must still dispose it.
        var source = new PcmSource(Files.TwoSegmentPcm(), staysOpen: true);
        await foreach (var _ in DorrinorAI.TranscribeStreamAsync(source, Realtime()))
        {
            break;
        }
        Assert.True(source.Disposed);
    }

    [Fact]
    public async Task RealtimeStreams_EndWithTheErrorWhenTheServiceRefuses()
    {
        var refused = await Assert.ThrowsAsync<DorrinorAIException>(async () =>
        {
            await foreach (var _ in AudioAI.TranscribeStreamAsync(new PcmSource(Files.TwoSegmentPcm()), Realtime("error-401"))) { }
        });
        Assert.Contains("401", refused.Message);

        await Assert.ThrowsAsync<DorrinorAIException>(async () =>
        {
            await foreach (var _ in DorrinorAI.TranscribeStreamAsync(new PcmSource(Files.TwoSegmentPcm()), Realtime("error-401"))) { }
        });
    }

    [Fact]
    public async Task TranscriptionSessions_WithACustomSource_RaiseTheirEvents()
    {
        await RunSessionAsync(AudioAI.CreateTranscriptionSession(Realtime(), new PcmSource(Files.TwoSegmentPcm())));
        await RunSessionAsync(await RealtimeTranscription.StartAsync(new PcmSource(Files.TwoSegmentPcm()), Realtime()));
    }

    private static async Task RunSessionAsync(IRealtimeTranscriptionSession session)
    {
        var events = new List<string>();
        var transcripts = new List<string>();
        var ended = new TaskCompletionSource();
        session.SpeechStarted += (_, _) => events.Add("started");
        // The first SpeechEnded lets the wait finish. An Error fails it at once, so a failure does
        // not show up as a 10 s timeout.
        session.SpeechEnded += (_, _) => { events.Add("ended"); ended.TrySetResult(); };
        session.TranscriptionReceived += (_, text) => transcripts.Add(text);
        session.SessionClosed += (_, _) => events.Add("closed");
        session.Error += (_, ex) => ended.TrySetException(ex);

        await session.StartRecordingAsync();
        Assert.True(session.IsRecording);
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await session.DisposeAsync();

        // Exact order: one started, one ended, then closed from DisposeAsync. Both transcripts
        // must have arrived by then.
        Assert.Equal(new[] { "started", "ended", "closed" }, events);
        Assert.Equal(2, transcripts.Count);
        Assert.StartsWith("第2段语音", transcripts[1]);
    }

    [Fact]
    public async Task RealtimeOverloads_NeedAnEndpointForUnknownProviders()
    {
        // Without an endpoint, an unknown provider gives ArgumentException from the stream and
        // session factories but DorrinorAIException from StartAsync. With an endpoint, FunASR
        // sessions give NotSupportedException.
        await Assert.ThrowsAsync<ArgumentException>(async () =>
        {
            await foreach (var _ in AudioAI.TranscribeStreamAsync(new PcmSource([]), "funasr", "paraformer", "sk-test")) { }
        });
        Assert.Throws<ArgumentException>(() => AudioAI.CreateTranscriptionSession("funasr", "paraformer", "sk-test"));
        await Assert.ThrowsAsync<DorrinorAIException>(() =>
            RealtimeTranscription.StartAsync(new PcmSource([]), "funasr", "paraformer", "sk-test"));
        Assert.Throws<NotSupportedException>(() =>
            AudioAI.CreateTranscriptionSession(new LLMProviderConfig("m", Server.WebSocketUrl, "k", "FunASR"), new PcmSource([])));
    }
}
