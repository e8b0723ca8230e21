namespace Dorrinor.AI.Models.Configuration;

/// <summary>
/// 描述一个可直接用于 Chat 调用的最小 LLM 配置。
/// 只保留真正与"请求模型所需参数"强相关的字段，避免与存储配置模型混杂。
/// </summary>
public class LLMProviderConfig
{
    /// <summary>默认构造函数</summary>
    public LLMProviderConfig()
    {
    }

    /// <summary>最小配置构造函数</summary>
    public LLMProviderConfig(string name, string url, string apiKey, string provider)
    {
        // Nothing is validated here. Empty or null strings are stored as given.
        Name = name;
        Url = url;
        ApiKey = apiKey;
        Provider = provider;
    }

    /// <summary>模型名称，如 "deepseek-v3-2-251201"。</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>API URL</summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>API 密钥</summary>
    public string ApiKey { get; init; } = string.Empty;

    /// <summary>提供商，如 "Volcengine"。</summary>
    public string Provider { get; init; } = string.Empty;

    /// <summary>模型类型：Text / Multimodal / Audio</summary>
    public ModelType ModelType { get; init; }

    /// <summary>
    /// 模型调用协议类型。
    /// 决定底层使用哪种协议与 AI 服务商通信，
    /// OpenAI Chat Completions（默认）为兼容协议，
    /// 不同的协议（如 VertexAI）使用专属的 API 格式。
    /// </summary>
    public ModelProtocol Protocol { get; init; }

    /// <summary>获取显示名称（Provider.Name），方便 diagnostics 场景调用</summary>
    public string DisplayName => $"{Provider}.{Name}";

    // ========== Google Vertex AI 专用参数 ==========

    /// <summary>
    /// Google Cloud 区域（如 "us-central1"、"us-east1"），Vertex AI 专用。
    /// 仅在 <see cref="Protocol"/> 为 <see cref="ModelProtocol.VertexAI"/> 时生效。
    /// </summary>
    public string? Region { get; init; }

    /// <summary>
    /// 服务账号密钥文件路径，用于 Google Cloud 身份验证，Vertex AI 专用。
    /// 仅在 <see cref="Protocol"/> 为 <see cref="ModelProtocol.VertexAI"/> 时生效。
    /// </summary>
    public string? ServiceAccountKeyPath { get; init; }

    // ========== 强类型静态工厂方法 ==========

    /// <summary>
    /// 创建 Google Vertex AI 模型配置
    /// </summary>
    /// <param name="name">模型名称（如 "gemini-2.5-flash"）</param>
    /// <param name="serviceAccountKeyPath">服务账号密钥文件路径</param>
    /// <param name="region">GCP 区域（默认 "us-central1"）</param>
    public static LLMProviderConfig CreateVertexAI(string name, string serviceAccountKeyPath, string region = "us-central1")
    {
        // ModelType is always Text here, even for models the Providers list marks as multimodal.
        // Url stays empty.
        return new LLMProviderConfig
        {
            Name = name,
            Region = region,
            ServiceAccountKeyPath = serviceAccountKeyPath,
            Provider = "VertexAI",
            ModelType = ModelType.Text,
            Protocol = ModelProtocol.VertexAI
        };
    }
}

/// <summary>
/// 可用模型描述符
/// </summary>
public class ModelDescriptor
{
    /// <summary>
    /// Runtime copy of LLMProviderConfig, filled by ModelRegistry.Resolve. SiteUrl and SiteTitle
    /// are not set there.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string ApiKey { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    /// <summary>
    /// Part of the ModelClientFactory cache key, and it picks the fallback client type.
    /// </summary>
    public ModelType Type { get; init; }

    /// <summary>
    /// 模型调用协议类型
    /// </summary>
    public ModelProtocol Protocol { get; init; }

    /// <summary>站点 URL</summary>
    public string? SiteUrl { get; init; }

    /// <summary>站点标题</summary>
    public string? SiteTitle { get; init; }

    /// <summary>获取显示名称（Provider.Name）</summary>
    public string DisplayName => $"{Provider}.{Name}";

    // ========== Google Vertex AI 专用参数 ==========

    /// <summary>
    /// Google Cloud 区域（如 "us-central1"），Vertex AI 专用。
    /// </summary>
    public string? Region { get; init; }

    /// <summary>
    /// 服务账号密钥文件路径，用于 Google Cloud 身份验证，Vertex AI 专用。
    /// </summary>
    public string? ServiceAccountKeyPath { get; init; }

    public ModelDescriptor() { }
}
