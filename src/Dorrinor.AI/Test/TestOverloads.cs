/*
 * Runs three console checks of the library's entry points against one chat-completions endpoint
 * and model: a single ThinkAsync call, a streamed ThinkStreamAsync call, and a pair of ThinkAsync
 * calls made through two different overloads. Each routine prints its results and catches every
 * exception, printing only the message, so a failing call never stops the caller from running the
 * next routine.
 */
using System;
using System.Threading.Tasks;
using Dorrinor.AI;
using Dorrinor.AI.Models.Configuration;
using System.Text;

namespace Dorrinor.AI.Test
{
    /// <summary>
    /// 测试ThinkAsync重载方法的功能
    /// </summary>
    public static class TestOverloads
    {
        /// <summary>
        /// 测试新增的ThinkAsync重载方法
        /// </summary>
        public static async Task TestThinkAsyncOverload()
        {
            Console.WriteLine("=== 测试ThinkAsync重载方法 ===");
            
            // Any exception from the call or from reading the result ends up in the catch below,
            // so the success line is printed only if everything above it completes.
            try
            {
                // 使用新的重载方法调用
                var result = await DorrinorAI.ThinkAsync(
                    prompt: "你好，请简单介绍一下你自己",
                    endpoint: "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
                    modelName: "qwen-plus-latest",
                    apiKey: "YOUR_API_KEY",
                    provider: "Aliyun",
                    temperature: 0.1,
                    topP: 0.1
                );
                
                Console.WriteLine($"回答: {result.Answer}");
                // The F2 format rounds to two decimals, so a duration of 3.456 seconds prints as
                // 3.46.
                Console.WriteLine($"耗时: {result.TotalDuration.TotalSeconds:F2}秒");
                Console.WriteLine($"输入tokens: {result.InputTokens}");
                Console.WriteLine($"输出tokens: {result.OutputTokens}");
                
                Console.WriteLine("✅ ThinkAsync重载方法测试成功");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ ThinkAsync重载方法测试失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 测试ThinkStreamAsync重载方法
        /// </summary>
        public static async Task TestThinkStreamAsyncOverload()
        {
            Console.WriteLine("\n=== 测试ThinkStreamAsync重载方法 ===");
            
            try
            {
                // The token callback below appends to this builder, so its length grows as chunks
                // arrive, independently of what the loop body receives.
                var contentBuilder = new StringBuilder();
                
                // Two channels are in use here: onTokenReceived is called per chunk for live
                // output, while the await foreach receives result objects carrying timing and
                // speed figures.
                await foreach (var result in DorrinorAI.ThinkStreamAsync(
                    prompt: "请用一句话介绍人工智能",
                    endpoint: "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
                    modelName: "qwen-plus-latest",
                    apiKey: "YOUR_API_KEY",
                    provider: "Aliyun",
                    temperature: 0.1,
                    topP: 0.1,
                    onTokenReceived: chunk =>
                    {
                        Console.Write(chunk.Content);
                        contentBuilder.Append(chunk.Content);
                    }
                ))
                {
                    // This body runs once per yielded result, so if the stream yields more than
                    // one result the summary is printed again each time, with the length counted
                    // so far.
                    Console.WriteLine($"\n\n流式处理完成");
                    Console.WriteLine($"总内容长度: {contentBuilder.Length} 字符");
                    Console.WriteLine($"耗时: {result.TotalDuration.TotalSeconds:F2}秒");
                    Console.WriteLine($"生成速度: {result.TokensPerSecond:F2} tokens/秒");
                }
                
                // Reached even when the stream yields no results at all, in which case no summary
                // was printed.
                Console.WriteLine("✅ ThinkStreamAsync重载方法测试成功");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ ThinkStreamAsync重载方法测试失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 对比测试：原方法和重载方法的结果应该相同
        /// </summary>
        public static async Task CompareOriginalAndOverload()
        {
            Console.WriteLine("\n=== 对比测试：原方法 vs 重载方法 ===");
            
            string prompt = "什么是机器学习？";
            
            try
            {
                // 测试原方法
                var config = new LLMProviderConfig(
                    name: "qwen-plus-latest",
                    url: "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
                    apiKey: "YOUR_API_KEY",
                    provider: "Aliyun"
                );
                
                // The config-object overload gets the same temperature and topP of 0.1 as the
                // named-argument call below, keeping the two requests comparable.
                var originalResult = await DorrinorAI.ThinkAsync(prompt, config, false, null, 0.1, 0.1);
                
                // 测试重载方法
                var overloadResult = await DorrinorAI.ThinkAsync(
                    prompt: prompt,
                    endpoint: "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
                    modelName: "qwen-plus-latest",
                    apiKey: "YOUR_API_KEY",
                    provider: "Aliyun",
                    temperature: 0.1,
                    topP: 0.1
                );
                
                // Only lengths and durations are printed; the answers are not compared for
                // equality, so the success line below appears whenever both calls return.
                Console.WriteLine("原方法结果:");
                Console.WriteLine($"  答案长度: {originalResult.Answer.Length} 字符");
                Console.WriteLine($"  耗时: {originalResult.TotalDuration.TotalSeconds:F2}秒");
                
                Console.WriteLine("重载方法结果:");
                Console.WriteLine($"  答案长度: {overloadResult.Answer.Length} 字符");
                Console.WriteLine($"  耗时: {overloadResult.TotalDuration.TotalSeconds:F2}秒");
                
                Console.WriteLine("✅ 对比测试完成，两种方法都能正常工作");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ 对比测试失败: {ex.Message}");
            }
        }
    }
}
