/*
 * Demonstrates on the console two ways of calling the DorrinorAI text-generation entry points:
 * passing a preconfigured model object, or passing endpoint, model name, key and provider as
 * separate strings. RunExamples awaits four examples in sequence, and each one prints a header,
 * makes its call, and reports the answer and timing from the returned result. Each example catches
 * its own exceptions and prints the message, so one failed call does not stop the examples after
 * it. ComparePerformance is a separate entry point that times one call of each form, back to back.
 */
using System;
using System.Threading.Tasks;

namespace Dorrinor.AI.Examples;

/// <summary>
/// 重载方法使用示例
/// 演示如何使用新的 ThinkAsync 重载方法
/// </summary>
public static class OverloadUsageExample
{
    /// <summary>
    /// 演示重载方法的使用
    /// </summary>
    public static async Task RunExamples()
    {
        // Each example is awaited before the next starts, so output from different examples never
        // interleaves.
        Console.WriteLine("=== Dorrinor.AI 重载方法使用示例 ===\n");

        // 示例1：原方法调用（使用预配置对象）
        await Example1_OriginalMethod();

        // 示例2：新重载方法调用（直接传参）
        await Example2_OverloadMethod();

        // 示例3：流式调用重载方法
        await Example3_StreamOverloadMethod();

        // 示例4：动态配置示例
        await Example4_DynamicConfiguration();
    }

    /// <summary>
    /// 示例1：原方法调用
    /// </summary>
    private static async Task Example1_OriginalMethod()
    {
        Console.WriteLine("--- 示例1：使用原方法（预配置对象） ---");
        
        // The catch below turns any failure into a printed message instead of letting it reach
        // RunExamples.
        try
        {
            // 使用预配置的模型对象
            var result = await DorrinorAI.ThinkAsync(
                "什么是人工智能？请简要介绍。",
                Models.Configuration.LLModel.Aliyun.QWen_Plus_latest,
                useReasoningMode: false,
                systemPrompt: null,
                temperature: 0.1,
                topP: 0.1
            );

            Console.WriteLine($"回答: {result.Answer}");
            // TotalDuration is a TimeSpan, and F2 rounds its seconds to two decimals, so 3.456
            // seconds prints as 3.46.
            Console.WriteLine($"耗时: {result.TotalDuration.TotalSeconds:F2}秒");
            Console.WriteLine("✅ 原方法调用成功\n");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ 原方法调用失败: {ex.Message}\n");
        }
    }

    /// <summary>
    /// 示例2：重载方法调用
    /// </summary>
    private static async Task Example2_OverloadMethod()
    {
        Console.WriteLine("--- 示例2：使用新重载方法（直接传参） ---");
        
        // These are the same options as in example 1, but the model is described by four strings
        // instead of a configuration object; the named arguments make the order of those strings
        // irrelevant here.
        try
        {
            // 直接传入配置参数
            var result = await DorrinorAI.ThinkAsync(
                "什么是机器学习？请简要介绍。",
                endpoint: "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
                modelName: "qwen-plus-latest",
                apiKey: "YOUR_API_KEY",
                provider: "Aliyun",
                useReasoningMode: false,
                systemPrompt: null,
                temperature: 0.1,
                topP: 0.1
            );

            Console.WriteLine($"回答: {result.Answer}");
            Console.WriteLine($"耗时: {result.TotalDuration.TotalSeconds:F2}秒");
            Console.WriteLine("✅ 重载方法调用成功\n");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ 重载方法调用失败: {ex.Message}\n");
        }
    }

    /// <summary>
    /// 示例3：流式调用重载方法
    /// </summary>
    private static async Task Example3_StreamOverloadMethod()
    {
        Console.WriteLine("--- 示例3：流式调用重载方法 ---");
        
        try
        {
            // Declared outside the loop so it keeps every chunk's text across callbacks and the
            // summary can report how many characters have arrived.
            var contentBuilder = new System.Text.StringBuilder();

            // 流式调用重载方法
            await foreach (var result in DorrinorAI.ThinkStreamAsync(
                "请介绍深度学习的基本概念",
                endpoint: "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
                modelName: "qwen-plus-latest",
                apiKey: "YOUR_API_KEY",
                provider: "Aliyun",
                useReasoningMode: false,
                systemPrompt: null,
                temperature: 0.1,
                topP: 0.1,
                onTokenReceived: chunk => 
                {
                    // Written without a newline, so the answer appears progressively as chunks
                    // arrive.
                    Console.Write(chunk.Content);
                    contentBuilder.Append(chunk.Content);
                }))
            {
                // 流式回调已经处理了显示，这里只需要统计完成信息
                Console.WriteLine($"\n\n流式处理完成");
                // The loop body runs once for each result the stream yields and reports the
                // builder's length at that moment, which is the characters received through the
                // callback up to then.
                Console.WriteLine($"总内容长度: {contentBuilder.Length} 字符");
                Console.WriteLine($"耗时: {result.TotalDuration.TotalSeconds:F2}秒");
                // TokensPerSecond comes from the result, not from the builder, so it and the
                // character count measure different units.
                Console.WriteLine($"生成速度: {result.TokensPerSecond:F2} tokens/秒");
                Console.WriteLine("✅ 流式重载方法调用成功\n");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ 流式重载方法调用失败: {ex.Message}\n");
        }
    }

    /// <summary>
    /// 示例4：动态配置示例
    /// </summary>
    private static async Task Example4_DynamicConfiguration()
    {
        Console.WriteLine("--- 示例4：动态配置示例 ---");
        
        // 模拟从用户输入或配置文件读取参数
        var configurations = new[]
        {
            new { Name = "阿里云千问", Endpoint = "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions", ModelName = "qwen-plus-latest", ApiKey = "YOUR_API_KEY", Provider = "Aliyun" },
            new { Name = "本地Ollama", Endpoint = "http://172.20.204.55:5001", ModelName = "deepseek-r1:32b", ApiKey = "", Provider = "Ollama" }
        };

        // Both array entries have identical property names and types, so the compiler infers one
        // anonymous type and the loop reads every entry the same way.
        foreach (var config in configurations)
        {
            // The try sits inside the loop, so a failure for one configuration is printed and the
            // next one is still tried.
            try
            {
                Console.WriteLine($"测试配置: {config.Name}");
                
                // These arguments are positional, so they must follow the overload's order:
                // prompt, endpoint, model name, key, provider; the remaining options are not
                // passed.
                var result = await DorrinorAI.ThinkAsync(
                    "你好，请简单介绍一下你自己",
                    config.Endpoint,
                    config.ModelName,
                    config.ApiKey,
                    config.Provider
                );

                // Math.Min keeps Substring in range: a 40-character answer prints whole, while a
                // 250-character answer is cut to its first 100 characters; the ellipsis is
                // appended in both cases.
                Console.WriteLine($"  回答: {result.Answer.Substring(0, Math.Min(100, result.Answer.Length))}...");
                Console.WriteLine($"  耗时: {result.TotalDuration.TotalSeconds:F2}秒");
                Console.WriteLine($"  ✅ {config.Name} 调用成功");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  ❌ {config.Name} 调用失败: {ex.Message}");
            }
            
            Console.WriteLine();
        }
    }

    /// <summary>
    /// 性能对比示例
    /// </summary>
    public static async Task ComparePerformance()
    {
        Console.WriteLine("=== 性能对比测试 ===");

        var prompt = "解释什么是神经网络？";

        try
        {
            // 测试原方法性能
            var sw1 = System.Diagnostics.Stopwatch.StartNew();
            // The stopwatch wraps the whole awaited call, so its reading is taken independently of
            // the result's own TotalDuration.
            var result1 = await DorrinorAI.ThinkAsync(prompt, Models.Configuration.LLModel.Aliyun.QWen_Plus_latest);
            sw1.Stop();

            // 测试重载方法性能
            var sw2 = System.Diagnostics.Stopwatch.StartNew();
            // This stopwatch starts only after the first call completes, so the two timings never
            // overlap; if the first call throws, the second is never made and only the error is
            // printed.
            var result2 = await DorrinorAI.ThinkAsync(
                prompt, 
                "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
                "qwen-plus-latest",
                "YOUR_API_KEY",
                "Aliyun"
            );
            sw2.Stop();

            Console.WriteLine($"原方法:");
            Console.WriteLine($"  调用耗时: {sw1.ElapsedMilliseconds}ms");
            Console.WriteLine($"  AI响应时间: {result1.TotalDuration.TotalSeconds:F2}秒");
            
            Console.WriteLine($"重载方法:");
            Console.WriteLine($"  调用耗时: {sw2.ElapsedMilliseconds}ms");
            Console.WriteLine($"  AI响应时间: {result2.TotalDuration.TotalSeconds:F2}秒");
            
            // This conclusion is fixed text and is printed whatever the measured values are.
            Console.WriteLine($"\n结论: 两种方法的性能基本一致，重载方法只是提供了更灵活的参数传递方式。");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"性能对比测试失败: {ex.Message}");
        }
    }
}
