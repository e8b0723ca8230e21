/*
 * Runs Vertex AI style configs against the local server, which also serves the token endpoint
 * named in the generated key file. It checks the reasoning split, token sums, image upload and
 * error reporting.
 */
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Tests;

public class VertexAITests
{
    /// <summary>
    /// Sets Region and ServiceAccountKeyPath in place of an API key; Url is the bare server address
    /// rather than a full endpoint.
    /// </summary>
    private static LLMProviderConfig Gemini(string keyPath, string model = "gemini-2.5-flash") => new()
    {
        Name = model,
        Url = Server.Url,
        Region = "us-central1",
        ServiceAccountKeyPath = keyPath,
        Provider = "VertexAI",
        Protocol = ModelProtocol.VertexAI
    };

    [Fact]
    public async Task AskAndAskStream_WithReasoning_SplitThoughtsFromAnswer()
    {
        var config = Gemini(Files.VertexKey());

        var result = await TextAI.AskAsync("你好 Gemini", config, useReasoningMode: true, systemPrompt: "简洁回答");
        Assert.Contains("你好 Gemini", result.Answer);
        Assert.Contains("你好 Gemini", result.Reasoning);
        Assert.Equal("stop", result.FinishReason);
        Assert.True(result.ReasoningTokens > 0 && result.AnswerTokens > 0);
        // Reasoning and answer token counts must add up to OutputTokens.
        Assert.Equal(result.ReasoningTokens + result.AnswerTokens, result.OutputTokens);

        var chunks = new List<StreamChunk>();
        ChatResult? streamed = null;
        await foreach (var item in TextAI.AskStreamAsync("流式 Gemini", config, useReasoningMode: true,
                           onTokenReceived: chunks.Add, thinkingLevel: ThinkingLevel.High))
        {
            streamed = item;
        }

        Assert.NotNull(streamed);
        Assert.Contains("流式 Gemini", streamed.Answer);
        // HIGH in the reasoning shows the thinkingLevel argument reached the server.
        Assert.Contains("HIGH", streamed.Reasoning);
        Assert.Equal(streamed.Reasoning, string.Concat(chunks.Where(c => c.Type == ChunkType.Reasoning).Select(c => c.Content)));
        Assert.Equal(streamed.Answer, string.Concat(chunks.Where(c => c.Type == ChunkType.Answer).Select(c => c.Content)));
        Assert.True(chunks.FindLastIndex(c => c.Type == ChunkType.Reasoning) < chunks.FindIndex(c => c.Type == ChunkType.Answer));
        Assert.Equal(streamed.ReasoningTokens + streamed.AnswerTokens, streamed.OutputTokens);
        // A count equal to the text length would mean characters were counted instead of the usage
        // data.
        Assert.NotEqual(streamed.Reasoning.Length, streamed.ReasoningTokens);

        var plain = await TextAI.AskAsync("不要思考", config);
        // Without useReasoningMode the same model returns no reasoning.
        Assert.Empty(plain.Reasoning);
    }

    [Fact]
    public async Task AnalyzeAsync_SendsTheImageAsInlineData()
    {
        var image = Files.Write(".png", Files.Png);

        var result = await ImageAI.AnalyzeAsync("图里有什么", image, Gemini(Files.VertexKey()));

        Assert.Contains("图里有什么", result.Answer);
        Assert.Contains($"[image/png 图片, {Files.Png.Length} 字节]", result.Answer);
    }

    [Fact]
    public async Task EmptyKeyPathOrErrorStatus_FailsWithDorrinorAIException()
    {
        // The preset model config has no key file path, and the error is expected to name that
        // property.
        var missingKey = await Assert.ThrowsAsync<DorrinorAIException>(() => TextAI.AskAsync("hi", LLModel.VertexAI.Gemini_25_Flash));
        Assert.Contains("ServiceAccountKeyPath", missingKey.Message);

        // A model named error-429 is expected to fail with that status, and the message must carry
        // both the status and the server's error text.
        var refused = await Assert.ThrowsAsync<DorrinorAIException>(() => TextAI.AskAsync("hi", Gemini(Files.VertexKey(), "error-429")));
        Assert.Contains("429", refused.Message);
        Assert.Contains("stand-in error", refused.Message);
    }
}
