/*
 * Holds the built-in catalog of model endpoints in two independent forms. The Providers dictionary
 * carries per-provider display metadata: a title, a default endpoint and a list of model
 * definitions whose Type is a lowercase string, with plain Reasoning and Stream flags. The nested
 * static classes expose ready LLMProviderConfig presets that callers pass to ModelClientFactory or
 * SpeechRecognitionClientFactory, which pick a client by the Provider string. Nothing in code
 * links the two forms, so a name or URL edited in one place stays unchanged in the other unless
 * edited there too.
 */
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Models.Configuration;

/// <summary>
/// 所有可用 LLM 模型的统一配置中心
/// 支持多个提供商：Ollama、OpenRouter、Aliyun、Volcengine 等
/// </summary>
public static class LLModel
{
    // 提供商元数据字典：Key = 提供商名称，Value = 提供商元数据（包含默认 URL、标题和模型列表）
    // 用于全局设置中的供应商列表，提供商特定模块可以引用此字典避免数据重复
    public static readonly Dictionary<string, ProviderMetadata> Providers = new()
    {
        ["Ollama"] = new ProviderMetadata
        {
            Name = "Ollama",
            Title = "Ollama 本地部署",
            DefaultUri = "http://localhost:11434/v1/chat/completions",
            Models = new()
            {
                new ModelDefinition { Name = "qwen3:8b-q8_0", Title = "Qwen3 8B 量化", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "deepseek-r1:latest", Title = "DeepSeek R1 32B", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "Qwen2.5-Omni-7B", Title = "Qwen Omni 7B", Type = "multimodal", Reasoning = true, Stream = true }
            }
        },
        ["OpenRouter"] = new ProviderMetadata
        {
            Name = "OpenRouter",
            Title = "OpenRouter 云服务",
            DefaultUri = "https://openrouter.ai/api/v1/chat/completions",
            Models = new()
            {
                new ModelDefinition { Name = "google/gemini-2.5-flash-lite", Title = "Gemini 2.5 Flash Lite", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "google/gemini-2.5-flash", Title = "Gemini 2.5 Flash", Type = "multimodal", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "google/gemini-2.5-pro", Title = "Gemini 2.5 Pro", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "google/gemini-3-flash-preview", Title = "Gemini 3 Flash Preview", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "google/gemini-3-pro-preview", Title = "Gemini 3 Pro Preview", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "google/gemini-3.1-flash-lite-preview", Title = "Gemini 3.1 Flash Lite Preview", Type = "multimodal", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "anthropic/claude-sonnet-4", Title = "Claude Sonnet 4", Type = "text", Reasoning = true, Stream = true }
            }
        },
        ["Aliyun"] = new ProviderMetadata
        {
            Name = "Aliyun",
            Title = "阿里云通义",
            DefaultUri = "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
            Models = new()
            {
                new ModelDefinition { Name = "qwen-plus-latest", Title = "Qwen Plus", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "qwen2.5-omni-7b", Title = "Qwen2.5 Omni 7B", Type = "multimodal", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "qwen3-asr-flash", Title = "Qwen3 ASR Flash", Type = "audio", Reasoning = false, Stream = true },
                new ModelDefinition { Name = "qwen-omni-turbo-latest", Title = "Qwen Omni Turbo", Type = "multimodal", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "qwen-omni-turbo-realtime", Title = "Qwen Omni Turbo Realtime", Type = "multimodal", Reasoning = true, Stream = true }
            }
        },
        ["Volcengine"] = new ProviderMetadata
        {
            Name = "Volcengine",
            Title = "火山引擎豆包",
            DefaultUri = "https://ark.cn-beijing.volces.com/api/v3/chat/completions",
            Models = new()
            {
                new ModelDefinition { Name = "deepseek-v3-2-251201", Title = "DeepSeek V3.2", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "deepseek-r1-250528", Title = "DeepSeek R1 0528", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "doubao-seed-1-6-250615", Title = "Doubao Seed 1.6", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "doubao-seed-1-6-thinking-250715", Title = "Doubao Seed 1.6 Thinking", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "doubao-seed-1-6-flash-250715", Title = "Doubao Seed 1.6 Flash", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "kimi-k2-250711", Title = "Kimi K2", Type = "multimodal", Reasoning = true, Stream = true }
            }
        },
        ["Stepfun"] = new ProviderMetadata
        {
            Name = "Stepfun",
            Title = "阶跃星辰",
            DefaultUri = "https://api.stepfun.com/v1/audio/transcriptions",
            Models = new()
            {
                new ModelDefinition { Name = "step-asr", Title = "Step ASR", Type = "audio", Reasoning = false, Stream = true }
            }
        },
        // ============ FunASR 实时语音识别模型 ============
        ["FunASR"] = new ProviderMetadata
        {
            Name = "FunASR",
            Title = "FunASR 实时识别",
            DefaultUri = "ws://127.0.0.1:10095",
            Models = new()
            {
                new ModelDefinition { Name = "paraformer-zh-streaming", Title = "Paraformer 中文流式", Type = "audio", Reasoning = false, Stream = true }
            }
        },
        // ============ Google Vertex AI ============
        ["VertexAI"] = new ProviderMetadata
        {
            Name = "VertexAI",
            Title = "Google Vertex AI",
            DefaultUri = "https://{region}-aiplatform.googleapis.com",
            Models = new()
            {
                new ModelDefinition { Name = "gemini-2.5-flash-lite", Title = "Gemini 2.5 Flash Lite", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "gemini-2.5-flash", Title = "Gemini 2.5 Flash", Type = "text", Reasoning = true, Stream = true },
                new ModelDefinition { Name = "gemini-3-flash-preview", Title = "Gemini 3 Flash Preview", Type = "text", Reasoning = true, Stream = true }
            }
        }
    };

    /// <summary>
    /// Ollama presets all point at the same local endpoint, so their client cache keys differ only
    /// by model name; ModelClientFactory routes Provider "Ollama", compared ignoring case, to
    /// OllamaClient.
    /// </summary>
    public static class Ollama
    {
        /// <summary>
        /// Repeats Providers["Ollama"].DefaultUri as a separate literal; being const, it can be
        /// used by the static readonly presets below without depending on field initialization
        /// order.
        /// </summary>
        private const string BaseUrl = "http://localhost:11434/v1/chat/completions";
        private const string ApiKey = "";
        /// <summary>
        /// Both factories compare against this string, so changing it reroutes every preset in this
        /// class, for example onto the fallback path in ModelClientFactory.
        /// </summary>
        private const string ProviderName = "Ollama";

        /// <summary>
        /// The model name matches the Providers["Ollama"] entry. The client cache key is built from
        /// provider, name, URL and key, so this preset always maps to one shared client.
        /// </summary>
        public static readonly LLMProviderConfig QWen3_8B
            = new("qwen3:8b-q8_0", BaseUrl, ApiKey, ProviderName);

        /// <summary>
        /// The four-argument constructor sets only name, URL, key and provider, leaving ModelType
        /// and Protocol at their enum defaults.
        /// </summary>
        public static readonly LLMProviderConfig DeepSeek_R1_32B
            = new("deepseek-r1:latest", BaseUrl, ApiKey, ProviderName);

        /// <summary>
        /// Shares its member name with Aliyun.QWen_Omni_Latest, but Provider, name and URL all
        /// differ, so the two never collide in either factory cache.
        /// </summary>
        public static readonly LLMProviderConfig QWen_Omni_Latest
            = new("Qwen2.5-Omni-7B", BaseUrl, ApiKey, ProviderName);
    }

    /// <summary>
    /// OpenRouter presets reach OpenRouterClient through the factory's Provider check; all seven
    /// share ChatUrl, so each cached client is told apart by its model name.
    /// </summary>
    public static class OpenRouter
    {
        private const string ChatUrl = "https://openrouter.ai/api/v1/chat/completions";
        private const string ApiKey = "";
        private const string ProviderName = "OpenRouter";

        /// <summary>
        /// The whole model string becomes ModelDescriptor.Name and part of the cache key, so
        /// changing it creates a new client while one built for the old name stays cached until
        /// ModelClientFactory.Clear runs.
        /// </summary>
        public static readonly LLMProviderConfig Gemini_25_Flash_Lite
            = new("google/gemini-2.5-flash-lite-preview-09-2025", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig Gemini_25_Flash
            = new("google/gemini-2.5-flash-preview-09-2025", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig Gemini_25_Pro
            = new("google/gemini-2.5-pro", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig Gemini_3_Flash
            = new("google/gemini-3-flash-preview", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig Gemini_3_Pro
            = new("google/gemini-3-pro-preview", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig Gemini_31_Flash_Lite
            = new("google/gemini-3.1-flash-lite-preview", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig Claude_Sonnet_4_5
            = new("anthropic/claude-sonnet-4.5", ChatUrl, ApiKey, ProviderName);
    }

    /// <summary>
    /// Aliyun presets work with both factories: ModelClientFactory maps Provider "Aliyun" to
    /// AliyunClient and SpeechRecognitionClientFactory maps it to AliyunSpeechClient, each kept in
    /// its own cache.
    /// </summary>
    public static class Aliyun
    {
        /// <summary>
        /// This compatible-mode chat endpoint is shared by every preset in the class, including the
        /// ASR model in QWen3_ASR_Flash.
        /// </summary>
        private const string ChatUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions";
        private const string ApiKey = "";
        private const string ProviderName = "Aliyun";

        /// <summary>
        /// Named arguments bind to the same four-parameter constructor as the positional form used
        /// elsewhere, so the result is identical.
        /// </summary>
        public static readonly LLMProviderConfig QWen_Plus_latest
            = new(
                name: "qwen-plus-latest",
                url: ChatUrl,
                apiKey: ApiKey,
                provider: ProviderName
            );

        public static readonly LLMProviderConfig QWen25_Omni_7B
            = new(
                name: "qwen2.5-omni-7b",
                url: ChatUrl,
                apiKey: ApiKey,
                provider: ProviderName
            );

        /// <summary>
        /// Passed to SpeechRecognitionClientFactory it becomes an AliyunSpeechClient keyed as
        /// Provider|Name|Url|ApiKey; passed to ModelClientFactory it becomes an AliyunClient whose
        /// key also holds Type, so the two calls give separate instances.
        /// </summary>
        public static readonly LLMProviderConfig QWen3_ASR_Flash
            = new("qwen3-asr-flash", ChatUrl, ApiKey, ProviderName);

        // 千问3-Omni-Flash 多模态模型
        public static readonly LLMProviderConfig QWen3_Omni_Flash
            = new("qwen3-omni-flash", ChatUrl, ApiKey, ProviderName);

        // 千问 Omni-Turbo 最新版
        public static readonly LLMProviderConfig QWen_Omni_Latest
            = new("qwen-omni-turbo-latest", ChatUrl, ApiKey, ProviderName);

        // 千问 Omni-Turbo-Realtime
        public static readonly LLMProviderConfig QWen_Omni_Realtime_Latest
            = new("qwen-omni-turbo-realtime", ChatUrl, ApiKey, ProviderName);
    }

    /// <summary>
    /// Volcengine presets go to VolcanoEngineClient; the Provider match ignores case, so a
    /// hand-built config using "volcengine" reaches the same client class but gets its own cache
    /// entry, because the key keeps the original casing.
    /// </summary>
    public static class Volcengine
    {
        private const string ChatUrl = "https://ark.cn-beijing.volces.com/api/v3/chat/completions";
        private const string ApiKey = "";
        private const string ProviderName = "Volcengine";

        public static readonly LLMProviderConfig DeepSeek_V32
            = new("deepseek-v3-2-251201", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig DeepSeek_R1_0528
            = new("deepseek-r1-250528", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig DB_S16
            = new("doubao-seed-1-6-251015", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig DB_S16_Thinking
            = new("doubao-seed-1-6-thinking-250715", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig DB_S16_Flash
            = new("doubao-seed-1-6-flash-250715", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig DB_S16_Vision
            = new("doubao-seed-1-6-vision-250815", ChatUrl, ApiKey, ProviderName);

        public static readonly LLMProviderConfig KIMI_K2
            = new("kimi-k2-250711", ChatUrl, ApiKey, ProviderName);
    }

    /// <summary>
    /// SpeechRecognitionClientFactory maps this Provider to StepfunSpeechClient. ModelClientFactory
    /// has no Stepfun branch, so there the client is chosen by the Protocol and Type checks.
    /// </summary>
    public static class Stepfun
    {
        private const string TranscriptionUrl = "https://api.stepfun.com/v1/audio/transcriptions";
        private const string ApiKey = "";
        private const string ProviderName = "Stepfun";

        public static readonly LLMProviderConfig Step_ASR
            = new("step-asr", TranscriptionUrl, ApiKey, ProviderName);
    }

    /// <summary>
    /// Neither factory has a FunASR branch: SpeechRecognitionClientFactory throws
    /// DorrinorAIException for this Provider, and ModelClientFactory picks a client by Protocol and
    /// Type.
    /// </summary>
    public static class FunASR
    {
        /// <summary>
        /// Same literal as Providers["FunASR"].DefaultUri; the descriptor's Url takes it verbatim,
        /// WebSocket scheme included.
        /// </summary>
        private const string RealtimeWsUrl = "ws://127.0.0.1:10095";
        private const string ApiKey = "";
        private const string ProviderName = "FunASR";

        // Paraformer 流式中文口语识别模型（2pass）
        public static readonly LLMProviderConfig Paraformer_ZH_Streaming
            = new("paraformer-zh-streaming", RealtimeWsUrl, ApiKey, ProviderName);
    }

    /// <summary>
    /// Unlike the other groups, these presets go through CreateVertexAI, which sets Provider and
    /// Protocol to VertexAI and ModelType to Text and leaves Url and ApiKey unset;
    /// ModelClientFactory then routes them to VertexAIClient.
    /// </summary>
    public static class VertexAI
    {
        private const string DefaultKeyPath = "";
        /// <summary>
        /// Passed as CreateVertexAI's region argument, which has the same default; Region is the
        /// field that carries it into the ModelDescriptor.
        /// </summary>
        private const string DefaultRegion = "us-central1";

        /// <summary>
        /// Region and ServiceAccountKeyPath are copied into the descriptor but are not part of
        /// ModelClientFactory's cache key, which holds only Provider, Name, Type, Url and ApiKey.
        /// </summary>
        public static readonly LLMProviderConfig Gemini_25_Flash_Lite
            = LLMProviderConfig.CreateVertexAI("gemini-2.5-flash-lite", DefaultKeyPath, DefaultRegion);

        public static readonly LLMProviderConfig Gemini_25_Flash
            = LLMProviderConfig.CreateVertexAI("gemini-2.5-flash", DefaultKeyPath, DefaultRegion);

        public static readonly LLMProviderConfig Gemini_3_Flash
            = LLMProviderConfig.CreateVertexAI("gemini-3-flash-preview", DefaultKeyPath, DefaultRegion);
    }
}
