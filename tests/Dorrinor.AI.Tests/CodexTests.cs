using Dorrinor.AI.Infrastructure.Exceptions;

namespace Dorrinor.AI.Tests;

public class CodexTests
{
    public CodexTests()
    {
        DorrinorAI.Shutdown();
        DorrinorAI.Initialize(o => o.CodexApiUrl = Server.Url);
    }

    [Fact]
    public async Task AskAskTextAndAskStream_ReachTheConfiguredProxy()
    {
        var ask = await CodexAI.AskAsync("检查代码", "/repo/app", model: "gpt-5.4", reasoningEffort: "high");
        Assert.Equal("[gpt-5.4 · high] ask @ /repo/app\n> 检查代码", ask);

        var text = await CodexAI.AskTextAsync("写总结");
        // With no model or effort given, the defaults gpt-5.4 and medium must appear.
        Assert.Equal("[gpt-5.4 · medium] ask-text\n> 写总结", text);

        var lines = new List<string>();
        await foreach (var line in CodexAI.AskStreamAsync("第一行\n第二行", model: "codex-mini", reasoningEffort: "low"))
        {
            lines.Add(line);
        }
        Assert.Equal(new[] { "[codex-mini · low] ask-stream", "> 第一行", "> 第二行" }, lines);
    }

    [Fact]
    public async Task ErrorStatusAndBlankPrompt_AreReported()
    {
        var error = await Assert.ThrowsAsync<DorrinorAIException>(() => CodexAI.AskAsync("x", model: "error-502"));
        Assert.Contains("502", error.Message);
        Assert.Contains("stand-in error 502", error.Message);

        var streamError = await Assert.ThrowsAsync<DorrinorAIException>(async () =>
        {
            await foreach (var _ in CodexAI.AskStreamAsync("x", model: "error-500")) { }
        });
        Assert.Contains("stand-in error 500", streamError.Message);

        // A whitespace-only prompt is rejected before any request.
        await Assert.ThrowsAsync<ArgumentException>(() => CodexAI.AskTextAsync(" "));
    }
}
