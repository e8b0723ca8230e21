/*
 * Runs the image entry points against the local test server: each test writes the PNG to a
 * temporary file, calls ImageAI, and expects the reply to mention the prompt and the image's type
 * and size.
 */
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Tests;

public class ImageAITests
{
    [Fact]
    public async Task AnalyzeAsync_SendsTheImageToTheService()
    {
        var image = Files.Write(".png", Files.Png);
        var config = new LLMProviderConfig("qwen2.5-omni-7b", Server.Url + "/compatible-mode/v1/chat/completions", "sk-test", "Aliyun");

        var result = await ImageAI.AnalyzeAsync("描述这张图", image, config);

        Assert.Contains("描述这张图", result.Answer);
        // The expected byte count is taken from Files.Png.Length, so it stays right if the sample
        // image changes.
        Assert.Contains($"[image/png 图片, {Files.Png.Length} 字节]", result.Answer);
    }

    [Fact]
    public async Task RecognizeTextStreamAsync_StreamsTheAnswerAboutTheImage()
    {
        var image = Files.Write(".png", Files.Png);
        var endpoint = Server.Url + "/api/v3/chat/completions";
        var chunks = new List<StreamChunk>();

        var texts = new List<string>();
        // No prompt is passed, so the reply should carry the method's built-in text-recognition
        // prompt.
        await foreach (var text in ImageAI.RecognizeTextStreamAsync(image, endpoint, "doubao-vision", "sk-test", "Volcengine", onTokenReceived: chunks.Add))
        {
            texts.Add(text);
        }

        var answer = Assert.Single(texts);
        Assert.Contains("请识别图片中的所有文字内容", answer);
        Assert.Contains($"{Files.Png.Length} 字节", answer);
        Assert.Equal(answer, string.Concat(chunks.Select(c => c.Content)));
    }
}
