/*
 * Base for model clients that keeps the descriptor given at construction; both chat methods throw
 * a DorrinorAIException naming the model, so a subclass overrides only the call styles its model
 * supports.
 */
using System.Threading;
using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Models.Chat;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services.Abstractions;

abstract class ModelClientBase : IModelClient
{
    protected ModelDescriptor Descriptor { get; }

    protected ModelClientBase(ModelDescriptor descriptor)
    {
        // Rejecting null here keeps Descriptor.DisplayName usable in both error messages.
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
    }

    public virtual Task<ChatResult> ChatAsync(string prompt, string systemPrompt, bool useReasoningMode, double temperature, double topP, ThinkingLevel? thinkingLevel = null)
    {
        throw new DorrinorAIException($"模型 {Descriptor.DisplayName} 不支持非流式调用");
    }

    /// <summary>
    /// The throw happens at call time, not on enumeration, since this method is not an iterator.
    /// </summary>
    public virtual IAsyncEnumerable<ChatResult> ChatStreamAsync(string prompt, string systemPrompt, bool useReasoningMode, double temperature, double topP, CancellationToken cancellationToken, Action<StreamChunk>? onTokenReceived, ThinkingLevel? thinkingLevel = null)
    {
        throw new DorrinorAIException($"模型 {Descriptor.DisplayName} 不支持流式调用");
    }
}
