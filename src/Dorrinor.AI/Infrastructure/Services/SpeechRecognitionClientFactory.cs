using Dorrinor.AI.Infrastructure.Exceptions;
using Dorrinor.AI.Infrastructure.Logging;
using Dorrinor.AI.Infrastructure.Services.Abstractions;
using Dorrinor.AI.Infrastructure.Services.Clients;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Infrastructure.Services;

/// <summary>
/// 语音识别客户端工厂
/// 根据提供商类型创建对应的语音识别服务客户端
/// </summary>
internal static class SpeechRecognitionClientFactory
{
    /// <summary>
    /// A separate cache from ModelClientFactory, keyed by "Provider|Name|Url|ApiKey" without Type. A speech
    /// client and a chat client for the same model never share an instance.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ISpeechRecognitionClient> _clients = new();

    /// <summary>
    /// 获取或创建语音识别客户端
    /// </summary>
    public static ISpeechRecognitionClient GetOrCreate(LLMProviderConfig config)
    {
        var descriptor = ModelRegistry.Resolve(config);
        // For example, Stepfun.Step_ASR gives the key
        // "Stepfun|step-asr|https://api.stepfun.com/v1/audio/transcriptions|".
        var key = descriptor.Provider + "|" + descriptor.Name + "|" + descriptor.Url + "|" + descriptor.ApiKey;

        // There is no Clear here, so cached speech clients are never released by this factory.
        return _clients.GetOrAdd(key, _ =>
        {
            Logger.Info("初始化语音识别客户端: " + descriptor.Provider + "/" + descriptor.Name);
            return CreateClient(descriptor);
        });
    }

    /// <summary>
    /// 根据提供商创建对应的语音识别客户端
    /// </summary>
    private static ISpeechRecognitionClient CreateClient(ModelDescriptor descriptor)
    {
        // Provider name is compared ignoring case. Protocol and Type are not checked.
        if (descriptor.Provider.Equals("Stepfun", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info("创建 Stepfun 语音识别客户端: " + descriptor.Name);
            return new StepfunSpeechClient(descriptor);
        }
        else if (descriptor.Provider.Equals("Aliyun", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Info("创建阿里云语音识别客户端: " + descriptor.Name);
            return new AliyunSpeechClient(descriptor);
        }

        // Any other provider, FunASR included, throws. GetOrAdd stores nothing in that case, so
        // the next call tries again.
        throw new DorrinorAIException($"不支持的语音识别提供商: {descriptor.Provider}");
    }
}
