/*
 * Prints a fixed Ollama model status listing and shows a local Ollama client used in two ways.
 * RunExample builds an OllamaClient from the model that ModelRegistry resolves. It first awaits
 * one ChatAsync reply, then enumerates ChatStreamAsync while a callback writes each chunk as it
 * arrives. The using declaration disposes the client when RunExample returns.
 */
using Dorrinor.AI.Infrastructure.Services;
using Dorrinor.AI.Infrastructure.Services.Clients;
using Dorrinor.AI.Models.Configuration;

namespace Dorrinor.AI.Examples;

/// <summary>
/// 显示Ollama模型状态的示例
/// </summary>
public class OllamaExample
{
    /// <summary>
    /// The output is hard-coded text, so it does not change with what the local Ollama instance is
    /// actually running.
    /// </summary>
    public static void ShowOllamaStatus()
    {
        Console.WriteLine("=== Ollama 模型状态 ===\n");
        Console.WriteLine("根据您的ollama ps和ollama list输出：\n");
        Console.WriteLine("当前运行的模型:");
        Console.WriteLine("  🟢 qwen3:8b-q8_0 (11 GB, 100% GPU)\n");
        Console.WriteLine("可用的模型:");
        Console.WriteLine("  📦 deepseek-r1:latest (4.7 GB)");
        Console.WriteLine("  📦 qwen3:8b-q8_0 (8.9 GB) - 当前运行");
        Console.WriteLine("  📦 qwen2.5:14b (9.0 GB)");
        Console.WriteLine("  📦 qwen2.5:latest (4.7 GB)\n");
        Console.WriteLine("配置的枚举:");
        Console.WriteLine("  - LLModel.Ollama.DeepSeekR1");
        Console.WriteLine("  - LLModel.Ollama.Qwen3_8B ⭐ 推荐(当前运行)");
        Console.WriteLine("  - LLModel.Ollama.Qwen25_14B");
        Console.WriteLine("  - LLModel.Ollama.Qwen25_Latest");
    }
}

/// <summary>
/// 简单的Ollama调用示例
/// </summary>
public static class OllamaServiceExample
{
    public static async Task RunExample()
    {
        // 使用本地Ollama服务
        using var service = new OllamaClient(ModelRegistry.Resolve(LLModel.Ollama.QWen3_8B));
        
        // 示例1: 非流式调用
        Console.WriteLine("=== 非流式调用示例 ===");
        // The whole reply is awaited before anything prints. Reasoning mode is requested here but
        // turned off in the streaming call below.
        var result1 = await service.ChatAsync(
            "什么是人工智能？", 
            systemPrompt: "你是一个专业的AI助手"
        , useReasoningMode: true, temperature: 0.1, topP: 0.1);
        
        Console.WriteLine($"推理过程: {result1.Reasoning}");
        Console.WriteLine($"答案: {result1.Answer}");
        
        // 示例2: 流式调用
        Console.WriteLine("\n=== 流式调用示例 ===");
        Console.WriteLine("实时输出（回调）：");
        // Passing null! sends no system prompt and silences the nullable warning. The callback
        // prints each chunk live, writing an empty string when Content is null. The loop body runs
        // once for each result the stream yields.
        await foreach (var result2 in service.ChatStreamAsync(
            "简单介绍一下机器学习",
            systemPrompt: null!, useReasoningMode: false, temperature: 0.1, topP: 0.1, cancellationToken: default,
            onTokenReceived: chunk => Console.Write(chunk.Content ?? "")))
        {
            Console.WriteLine($"\n\n=== 性能统计 ===");
            Console.WriteLine($"输入tokens: {result2.InputTokens}");
            Console.WriteLine($"输出tokens: {result2.OutputTokens}");
            Console.WriteLine($"推理tokens: {result2.ReasoningTokens}");
            Console.WriteLine($"答案tokens: {result2.AnswerTokens}");
            Console.WriteLine($"首token延时: {result2.FirstTokenLatency}ms");
            // TotalDuration is a TimeSpan and is shown in seconds with two decimals.
            Console.WriteLine($"总耗时: {result2.TotalDuration.TotalSeconds:F2}秒");
            Console.WriteLine($"平均速度: {result2.TokensPerSecond:F2} tokens/秒");
            
            // Reasoning may be empty because reasoning mode is off for this call, so it prints
            // only when present.
            if (!string.IsNullOrEmpty(result2.Reasoning))
            {
                Console.WriteLine($"\n推理过程: {result2.Reasoning}");
            }
            Console.WriteLine($"最终答案: {result2.Answer}");
        }
    }
}
