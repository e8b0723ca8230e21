using Dorrinor.AI.Models.Chat;

namespace Dorrinor.AI.Models.Configuration
{
    /// <summary>
    /// 语音识别配置类
    /// 集中管理语音识别相关的默认值和常量
    /// </summary>
    public static class SpeechRecognitionConfig
    {
        /// <summary>
        /// 默认语言
        /// </summary>
        public const string DefaultLanguage = "zh";

        /// <summary>
        /// 默认是否启用语言检测
        /// </summary>
        public const bool EnableLanguageDetection = true;

        /// <summary>
        /// 默认是否启用ITN（逆文本标准化: 中文数字转阿拉伯数字, "超过百分之二十" → "超过20%"）
        /// </summary>
        public const bool EnableITN = true;

        /// <summary>
        /// 默认超时时间（秒）
        /// </summary>
        public const int TimeoutSeconds = 300;

        /// <summary>
        /// 支持的音频格式（按供应商）
        /// </summary>
        public static readonly Dictionary<string, string[]> SupportedFormats = new()
        {
            ["stepfun"] = new[] { "flac", "mp3", "mp4", "mpeg", "mpga", "m4a", "ogg", "wav", "webm", "aac", "opus" },
            ["aliyun"] = new[] { "aac", "amr", "avi", "aiff", "flac", "flv", "m4a", "mkv", "mp3", "mp4", "mpeg", "ogg", "opus", "wav", "webm", "wma", "wmv" }
        };

        /// <summary>
        /// 文件大小限制（按供应商，字节）
        /// </summary>
        /// <remarks>
        /// - StepFun: 100 MB
        /// - 阿里云: 10 MB
        /// </remarks>
        public static readonly Dictionary<string, long> FileSizeLimits = new()
        {
            ["stepfun"] = 100 * 1024 * 1024,  // 100 MB
            ["aliyun"] = 10 * 1024 * 1024     // 10 MB
        };
    }
}
