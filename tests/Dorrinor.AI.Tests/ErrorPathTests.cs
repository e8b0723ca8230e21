using System.Net.Http;
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Tests;

public class ErrorPathTests
{
    [Fact]
    public async Task BlankPromptOrMissingModelArguments_AreRejectedBeforeAnyRequest()
    {
        // The empty key is allowed here; only the prompt and model arguments are under test.
        var config = new LLMProviderConfig("m", Server.Url + "/v1/chat/completions", "", "Ollama");

        await Assert.ThrowsAsync<ArgumentException>(() => TextAI.AskAsync("  ", config));
        await Assert.ThrowsAsync<ArgumentNullException>(() => TextAI.AskAsync("hi", (LLMProviderConfig)null!));
        // A model of a single space counts as blank.
        await Assert.ThrowsAsync<ArgumentException>(() => TextAI.AskAsync("hi", Server.Url + "/v1/chat/completions", " ", "", "Ollama"));
        await Assert.ThrowsAsync<ArgumentException>(() => DorrinorAI.ThinkAsync("hi", Server.Url, "m", "", ""));
        await Assert.ThrowsAsync<ArgumentException>(async () =>
        {
            await foreach (var _ in TextAI.AskStreamAsync("", config)) { }
        });
        // A missing image file surfaces as FileNotFoundException and is not wrapped in
        // DorrinorAIException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => ImageAI.AnalyzeAsync("hi", "/no/such/image.png", config));
    }

    [Fact]
    public async Task ErrorStatusFromTheService_BecomesDorrinorAIExceptionWithTheBody()
    {
        var config = new LLMProviderConfig("error-503", Server.Url + "/v1/chat/completions", "", "Ollama");

        var error = await Assert.ThrowsAsync<DorrinorAIException>(() => TextAI.AskAsync("hi", config));
        Assert.Contains("stand-in error 503", error.Message);

        var streamError = await Assert.ThrowsAsync<DorrinorAIException>(async () =>
        {
            await foreach (var _ in TextAI.AskStreamAsync("hi", config)) { }
        });
        Assert.Contains("stand-in error 503", streamError.Message);
    }

    [Fact]
    public async Task RefusedConnection_IsWrappedInDorrinorAIException()
    {
        var config = new LLMProviderConfig("m", Server.ClosedPortUrl + "/v1/chat/completions", "", "Ollama");

        var error = await Assert.ThrowsAsync<DorrinorAIException>(() => TextAI.AskAsync("hi", config));

        // A refused connection keeps the HttpRequestException as the inner exception.
        Assert.IsType<HttpRequestException>(error.InnerException);
    }
}
