using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services;

/// <summary>
/// 模型注册表
/// 负责把轻量的 <see cref="LLMProviderConfig"/> 解析为运行时使用的 <see cref="ModelDescriptor"/>
/// </summary>
internal static class ModelRegistry
{
    /// <summary>
    /// 解析配置为模型描述
    /// </summary>
    /// <remarks>
    /// 当前即便配置不完整（如 ApiKey 为空），仍然返回描述，
    /// 以便调用方决定是否要继续执行。
    /// </remarks>
    public static ModelDescriptor Resolve(LLMProviderConfig config)
    {
        // Shallow copy with no defaults added. Empty ApiKey or Url pass through, and the client
        // decides what to do with them.
        return new ModelDescriptor
        {
            Name = config.Name,
            Url = config.Url,
            ApiKey = config.ApiKey,
            Provider = config.Provider,
            Type = config.ModelType,
            Protocol = config.Protocol,
            Region = config.Region,
            ServiceAccountKeyPath = config.ServiceAccountKeyPath
        };
    }
}
