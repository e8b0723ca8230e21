using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Infrastructure.Services.Clients;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services;

/// <summary>
/// 模型客户端工厂
///
/// 使用示例：
///   var client = ModelClientFactory.GetOrCreate(LLModel.Volcengine.DeepSeek_R1_0528);
/// </summary>
internal static class ModelClientFactory
{
    /// <summary>
    /// Process-wide cache keyed by "Provider|Name|Type|Url|ApiKey". One client per key lives until Clear runs.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IModelClient> _clients = new();

    /// <summary>
    /// 获取或创建模型客户端（线程安全）
    /// 使用 ConcurrentDictionary 确保同一模型的客户端在应用程序生命周期内只创建一次和重用
    /// </summary>
    public static IModelClient GetOrCreate(LLMProviderConfig config)
    {
        // Resolve copies the config field by field. Two configs share one client only when their
        // provider, name, type, URL and key all match.
        var descriptor = ModelRegistry.Resolve(config);
        // For example, Volcengine.KIMI_K2 gives the key
        // "Volcengine|kimi-k2-250711|Text|https://ark.cn-beijing.volces.com/api/v3/chat/completions|",
        // since ModelType is left at its default and the preset key is empty.
        var key = $"{descriptor.Provider}|{descriptor.Name}|{descriptor.Type}|{descriptor.Url}|{descriptor.ApiKey}";

        // GetOrAdd can run the factory more than once under a race. Only one result is stored, and
        // an extra client built that way is not disposed.
        return _clients.GetOrAdd(key, _ =>
        {
            Logger.Info($"初始化模型客户端: {descriptor.Provider}/{descriptor.Name}, 类型: {descriptor.Type}");
            return CreateClient(descriptor);
        });
    }

    /// <summary>
    /// 清理所有已缓存的模型客户端实例
    /// 在服务停止或切换模型配置时调用此方法以释放资源
    /// </summary>
    public static void Clear()
    {
        // Errors from one Dispose are logged and the loop continues, so a single failing client
        // does not stop the others from being released.
        Logger.Info($"开始清理模型客户端缓存，共 {_clients.Count} 个客户端");

        // 遍历所有客户端，如果实现了 IDisposable，则释放资源
        foreach (var entry in _clients)
        {
            try
            {
                if (entry.Value is IDisposable disposable)
                {
                    disposable.Dispose();
                    Logger.Info("已释放客户端资源: " + entry.Key);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("释放客户端资源失败: " + entry.Key, ex);
            }
        }

        // 清空字典
        _clients.Clear();
        Logger.Info("模型客户端缓存清理完成");
    }

    /// <summary>
    /// Provider name is matched first, ignoring case. Protocol and Type only matter for providers
    /// not listed here.
    /// </summary>
    private static IModelClient CreateClient(ModelDescriptor descriptor)
    {
        // 特定提供商的客户端处理
        if (descriptor.Provider.Equals("Ollama", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info($"创建 Ollama 客户端: {descriptor.Name}");
            return new OllamaClient(descriptor);
        }
        else if (descriptor.Provider.Equals("OpenRouter", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info($"创建 OpenRouter 客户端: {descriptor.Name}");
            return new OpenRouterClient(descriptor);
        }
        else if (descriptor.Provider.Equals("Aliyun", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info($"创建阿里云通义千问客户端: {descriptor.Name}");
            return new AliyunClient(descriptor);
        }
        else if (descriptor.Provider.Equals("Volcengine", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info($"创建火山引擎豆包客户端: {descriptor.Name}");
            return new VolcanoEngineClient(descriptor);
        }
        else if (descriptor.Provider.Equals("VertexAI", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info($"创建 Google Vertex AI 客户端: {descriptor.Name}");
            return new VertexAIClient(descriptor);
        }
        else
        {
            // 按协议类型选择通用客户端：OpenAI 兼容协议走 OpenAICompatibleClient
            if (descriptor.Protocol == ModelProtocol.OpenAI)
            {
                Logger.Info($"⚠️ 未找到提供商 '{descriptor.Provider}' 的专用客户端，使用标准 OpenAI 兼容客户端");
                return new OpenAICompatibleClient(descriptor);
            }

            // 非兼容协议回退到通用模型客户端
            Logger.Info($"⚠️ 未找到提供商 '{descriptor.Provider}' 的专用客户端，回退到通用模型客户端（模拟实现）");
            // The fallback picks a client by Type. An enum value outside the three listed throws a
            // DorrinorAIException.
            return descriptor.Type switch
            {
                ModelType.Text => new TextModelClient(descriptor),
                ModelType.Audio => new AudioModelClient(descriptor),
                ModelType.Multimodal => new MultimodalModelClient(descriptor),
                _ => throw new DorrinorAIException($"未支持的模型类型: {descriptor.Type}")
            };
        }
    }
}
