using Dorrinor.AI.Models.Chat;

namespace Dorrinor.AI.Models.Configuration
{
    /// <summary>
    /// 模型定义类，描述供应商下可用的单个模型
    /// </summary>
    public class ModelDefinition
    {
        /// <summary>
        /// 模型 API 标识（如 "step-3.5-flash"）
        /// </summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>
        /// 模型显示名（如 "Step 3.5 Flash"）
        /// </summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>
        /// 模型类型（如 "flash", "pro"）
        /// </summary>
        public string Type { get; init; } = string.Empty;

        /// <summary>
        /// 是否支持推理模式
        /// </summary>
        public bool Reasoning { get; init; }

        /// <summary>
        /// 是否支持流式输出
        /// </summary>
        public bool Stream { get; init; }
    }

    /// <summary>
    /// 供应商元数据类，包含供应商信息和可用模型列表
    /// </summary>
    public class ProviderMetadata
    {
        /// <summary>
        /// 供应商标识（如 "stepfun", "siliconflow"）
        /// </summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>
        /// 供应商显示名（如 "阶跃星辰", "硅基流动"）
        /// </summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>
        /// 默认 API 端点 URL
        /// </summary>
        public string DefaultUri { get; init; } = string.Empty;

        /// <summary>
        /// 供应商下的可用模型列表
        /// </summary>
        public List<ModelDefinition> Models { get; init; } = [];
    }
}
