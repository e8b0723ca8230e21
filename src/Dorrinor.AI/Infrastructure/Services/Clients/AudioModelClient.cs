/*
 * Audio-model client that adds nothing of its own to ModelClientBase and only passes its
 * descriptor to the base constructor.
 */
namespace Dorrinor.AI.Infrastructure.Services.Clients;

using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Models.Configuration;

/// <summary>
/// 音频模型客户端
/// </summary>
internal sealed class AudioModelClient : ModelClientBase
{
    public AudioModelClient(ModelDescriptor descriptor)
        : base(descriptor)
    {
    }
}
