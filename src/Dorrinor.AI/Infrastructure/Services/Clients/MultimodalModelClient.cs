/*
 * Multimodal-model client that adds nothing of its own to ModelClientBase and only passes its
 * descriptor to the base constructor.
 */
namespace Dorrinor.AI.Infrastructure.Services.Clients;

using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Models.Configuration;

/// <summary>
/// 多模态模型客户端
/// </summary>
internal sealed class MultimodalModelClient : ModelClientBase
{
    public MultimodalModelClient(ModelDescriptor descriptor)
        : base(descriptor)
    {
    }
}
