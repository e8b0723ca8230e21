/*
 * Drives the text entry points through each provider route on the local server. It checks that
 * blocking and streaming calls agree, that reasoning is split out and streamed before the answer,
 * and that token counts come from usage data. It also checks that the older DorrinorAI methods and
 * per-call overrides reach the right client.
 */
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Tests;

public class TextChatTests
{
    /// <summary>
    /// Builds a config whose URL is the test server plus a provider-specific path; model and key
    /// default to fixed values.
    /// </summary>
    private static LLMProviderConfig Config(string provider, string path, string model = "chat-model", string apiKey = "sk-test")
        => new(model, Server.Url + path, apiKey, provider);

    [Theory]
    [InlineData("Ollama", "/v1/chat/completions", true)]
    [InlineData("OpenRouter", "/api/v1/chat/completions", true)]
    [InlineData("Aliyun", "/compatible-mode/v1/chat/completions", true)]
    [InlineData("Volcengine", "/api/v3/chat/completions", true)]
    [InlineData("vLLM", "/serving/v1/chat/completions", false)]
    public async Task AskAndAskStream_ReachEachProviderClient(string provider, string path, bool reasons)
    {
        var config = Config(provider, path);

        var answer = await TextAI.AskAsync("今天天气如何", config);
        Assert.Contains("今天天气如何", answer.Answer);

        var chunks = new List<StreamChunk>();
        var results = new List<ChatResult>();
        await foreach (var result in TextAI.AskStreamAsync("讲个笑话", config, useReasoningMode: true, onTokenReceived: chunks.Add))
        {
            results.Add(result);
        }

        var final = Assert.Single(results);
        Assert.Contains("讲个笑话", final.Answer);
        Assert.DoesNotContain("<think>", final.Answer);
        // Answer chunks are joined, any </think> text is removed and the result trimmed; this must
        // equal the final answer. So the markup may reach the callback while the returned result
        // is cleaned.
        Assert.Equal(final.Answer, string.Concat(chunks.Where(c => c.Type == ChunkType.Answer).Select(c => c.Content)).Replace("</think>", "").Trim());
        if (reasons)
        {
            Assert.Contains("讲个笑话", final.Reasoning);
            var firstAnswer = chunks.FindIndex(c => c.Type == ChunkType.Answer);
            // Every reasoning chunk comes before the first answer chunk, and the very first chunk
            // is reasoning.
            Assert.True(chunks.FindLastIndex(c => c.Type == ChunkType.Reasoning) < firstAnswer);
            Assert.Equal(ChunkType.Reasoning, chunks[0].Type);
        }
        else
        {
            Assert.Empty(final.Reasoning);
        }
    }

    [Theory]
    [InlineData("Aliyun", "/compatible-mode/v1/chat/completions")]
    [InlineData("Volcengine", "/api/v3/chat/completions")]
    public async Task AskStream_TakesTokenCountsFromTheFinalUsageChunk(string provider, string path)
    {
        var config = Config(provider, path);
        var prompt = "统计 tokens please";

        var whole = await TextAI.AskAsync(prompt, config);
        ChatResult? streamed = null;
        // Only the last yielded result is kept; it should carry the same counts as the blocking
        // call.
        await foreach (var result in TextAI.AskStreamAsync(prompt, config))
        {
            streamed = result;
        }

        Assert.NotNull(streamed);
        Assert.Equal(whole.Answer, streamed.Answer);
        Assert.Equal(whole.InputTokens, streamed.InputTokens);
        Assert.Equal(whole.OutputTokens, streamed.OutputTokens);
        // The prompt has 16 characters; a count of 16 would suggest characters were counted
        // instead of reading the usage chunk.
        Assert.NotEqual(prompt.Length, streamed.InputTokens);
    }

    [Fact]
    public async Task EndpointOverloads_ReachTheProviderClient()
    {
        var endpoint = Server.Url + "/compatible-mode/v1/chat/completions";

        var result = await TextAI.AskAsync("端点重载", endpoint, "qwen-plus-latest", "sk-test", "Aliyun");
        Assert.Contains("端点重载", result.Answer);

        var chunks = new List<StreamChunk>();
        await foreach (var streamed in TextAI.AskStreamAsync("流式端点重载", endpoint, "qwen-plus-latest", "sk-test", "Aliyun",
                           useReasoningMode: true, onTokenReceived: chunks.Add))
        {
            Assert.Contains("流式端点重载", streamed.Answer);
            Assert.NotEmpty(streamed.Reasoning);
        }
        Assert.Contains(chunks, c => c.Type == ChunkType.Reasoning);
    }

    [Fact]
    public async Task OlderThinkApi_ReachesTheSameClients()
    {
        var endpoint = Server.Url + "/api/v3/chat/completions";

        // ThinkAsync and ThinkStreamAsync are the older DorrinorAI entry points; they take the
        // same config or endpoint arguments as TextAI.
        var result = await DorrinorAI.ThinkAsync("旧接口", Config("Volcengine", "/api/v3/chat/completions"));
        Assert.Contains("旧接口", result.Answer);

        var viaEndpoint = await DorrinorAI.ThinkAsync("旧接口端点", endpoint, "doubao", "sk-test", "Volcengine");
        Assert.Contains("旧接口端点", viaEndpoint.Answer);

        var chunks = new List<StreamChunk>();
        await foreach (var streamed in DorrinorAI.ThinkStreamAsync("旧流式", endpoint, "doubao", "sk-test", "Volcengine",
                           useReasoningMode: true, onTokenReceived: chunks.Add))
        {
            Assert.Contains("旧流式", streamed.Answer);
            Assert.Contains("旧流式", streamed.Reasoning);
        }
        Assert.Equal(ChunkType.Reasoning, chunks[0].Type);
    }

    [Fact]
    public async Task SecondConfigForTheSameModel_UsesItsOwnKeyAndUrl()
    {
        // A model name no other test uses, so whatever the first call sets up for this model
        // belongs to this test alone. The later calls show whether that setup's key and URL are
        // wrongly reused.
        var config = Config("Aliyun", "/compatible-mode/v1/chat/completions", model: "cache-probe");
        await TextAI.AskAsync("第一次", config);

        // The per-call apiKey replaces the config's key; a 401 in the message shows the new key
        // reached the server.
        var overridden = await Assert.ThrowsAsync<DorrinorAIException>(() => TextAI.AskAsync("换密钥", config, apiKey: "error-401"));
        Assert.Contains("401", overridden.Message);

        var imageOverride = await Assert.ThrowsAsync<DorrinorAIException>(() =>
            ImageAI.AnalyzeAsync("换密钥", Files.Write(".png", Files.Png), config, apiKey: "error-403"));
        Assert.Contains("403", imageOverride.Message);

        // 同一模型换一个（关闭的）端点：请求必须发往新端点
        await Assert.ThrowsAsync<DorrinorAIException>(() =>
            TextAI.AskAsync("换端点", Server.ClosedPortUrl + "/compatible-mode/v1/chat/completions", "cache-probe", "sk-test", "Aliyun"));
    }
}
