namespace Dorrinor.AI.Models.Configuration
{
    /// <summary>
    /// Dorrinor.AI 全局配置选项
    /// 应在 DorrinorAI.Initialize() 后、首个 API 调用前设置
    /// </summary>
    public class DorrinorAIOptions
    {
        /// <summary>
        /// 是否启用聊天日志（传输到终端 + 文件）
        /// 默认 false。语音识别现在有独立开关，不再依赖 Logging:EnableRecognitionLogging
        /// </summary>
        public bool EnableChatLogging { get; set; }

        /// <summary>
        /// Codex 提供器 API 地址
        /// 用于请求 Codex 类别的提供器列表
        /// </summary>
        public string CodexApiUrl { get; set; } = "http://203.0.113.10:5080";

        /// <summary>
        /// Claude Code 提供器 API 地址
        /// 用于请求 Claude-Code 类别的提供器列表
        /// </summary>
        public string ClaudeApiUrl { get; set; } = "http://203.0.113.10:5081";
    }
}
