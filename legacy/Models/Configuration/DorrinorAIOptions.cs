namespace Dorrinor.AI.Models.Configuration;

/// <summary>
/// Dorrinor.AI 库的全局配置选项
/// </summary>
public class DorrinorAIOptions
{
    /// <summary>
    /// 是否启用聊天记录日志（包括本地存储和控制台输出）
    /// </summary>
    public bool EnableChatLogging { get; set; }
}
