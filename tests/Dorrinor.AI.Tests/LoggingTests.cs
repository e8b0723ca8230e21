/*
 * Checks that chat logging reaches the console only when EnableChatLogging is set, by
 * re-initializing the library and capturing Console.Out around one request.
 */
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Tests;

public class LoggingTests
{
    private static async Task<string> CaptureAskAsync()
    {
        var config = new LLMProviderConfig("log-model", Server.Url + "/api/v3/chat/completions", "sk-test", "Volcengine");
        var original = Console.Out;
        var captured = new StringWriter();
        // Console.Out is process-wide, so it is restored in finally even if the request throws;
        // otherwise later tests would write into this writer.
        Console.SetOut(captured);
        try
        {
            await TextAI.AskAsync("记录日志", config);
        }
        finally
        {
            Console.SetOut(original);
        }
        return captured.ToString();
    }

    [Fact]
    public async Task EnableChatLogging_WritesLogLinesOnlyWhenOn()
    {
        try
        {
            // Shutdown first clears whatever configuration an earlier test left, since Initialize
            // sets static state.
            DorrinorAI.Shutdown();
            DorrinorAI.Initialize(o => o.EnableChatLogging = true);
            var on = await CaptureAskAsync();
            Assert.Contains("[INFO]", on);
            Assert.Contains("开始文本对话任务: Volcengine.log-model", on);

            DorrinorAI.Shutdown();
            DorrinorAI.Initialize();
            var off = await CaptureAskAsync();
            Assert.Empty(off);
        }
        finally
        {
            DorrinorAI.Shutdown();
        }
    }
}
