// 替身服务（stand-in）：OpenAI Chat Completions 风格的聊天端点，按路径区分提供商——
// Ollama /v1/chat/completions、OpenRouter /api/v1/chat/completions、阿里云 /compatible-mode/v1/chat/completions、
// 火山引擎 /api/v3/chat/completions，其余以 /chat/completions 结尾的路径按通用 OpenAI 兼容服务处理。
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Dorrinor.AI.Stubs;

internal static class ChatCompletions
{
    private static string ProviderOf(string path) => path switch
    {
        "/v1/chat/completions" => "ollama",
        "/api/v1/chat/completions" => "openrouter",
        "/compatible-mode/v1/chat/completions" => "aliyun",
        "/api/v3/chat/completions" => "volcengine",
        _ => "openai"
    };

    public static async Task HandleAsync(HttpContext context, string path)
    {
        var provider = ProviderOf(path);
        if (await StandIn.ReadJsonAsync(context) is not JsonObject body)
        {
            await StandIn.WriteErrorAsync(context, 400, "request body is not a JSON object");
            return;
        }

        var problem = Validate(body, provider);
        if (problem != null)
        {
            await StandIn.WriteErrorAsync(context, 400, problem);
            return;
        }

        var model = body["model"]!.GetValue<string>();
        if (StandIn.TryGetErrorStatus(model, out var status))
        {
            await StandIn.WriteErrorAsync(context, status, $"stand-in error {status} (model)");
            return;
        }

        var stream = body["stream"]?.GetValue<bool>() ?? false;
        var wantsReasoning = provider switch
        {
            "aliyun" => body["enable_thinking"]?.GetValue<bool>() ?? false,
            "volcengine" => body["thinking"]?["type"]?.GetValue<string>() == "enabled",
            "openrouter" => body["reasoning"] is JsonObject,
            _ => false
        };
        if (provider == "aliyun" && wantsReasoning && !stream)
        {
            await StandIn.WriteErrorAsync(context, 400, "parameter.enable_thinking must be set to false for non-streaming calls");
            return;
        }

        var (userText, imageDescriptions, promptTokens) = ReadMessages((JsonArray)body["messages"]!);
        if (provider == "ollama")
        {
            // Qwen3 的 "/no_think" 前缀关闭思考，否则思考内容以 <think>…</think> 放在 content 中
            wantsReasoning = !userText.StartsWith("/no_think", StringComparison.Ordinal);
            if (!wantsReasoning) userText = userText.Substring("/no_think".Length).TrimStart();
        }

        var answer = ("收到：" + userText + " " + string.Join(" ", imageDescriptions)).TrimEnd();
        var reasoning = wantsReasoning ? $"用户说的是「{userText}」，照原文复述{(imageDescriptions.Count > 0 ? "并描述附带的图片" : "")}。" : string.Empty;
        var usage = new JsonObject
        {
            ["prompt_tokens"] = promptTokens,
            ["completion_tokens"] = StandIn.CountTokens(reasoning + answer),
            ["total_tokens"] = promptTokens + StandIn.CountTokens(reasoning + answer)
        };

        if (!stream)
        {
            var message = new JsonObject { ["role"] = "assistant" };
            if (provider == "ollama")
            {
                message["content"] = wantsReasoning ? $"<think>\n{reasoning}\n</think>\n\n{answer}" : answer;
            }
            else
            {
                message["content"] = answer;
                if (wantsReasoning) message[ReasoningField(provider)] = reasoning;
            }

            var completion = Envelope(model, "chat.completion");
            completion["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" });
            completion["usage"] = usage;
            await context.Response.WriteAsJsonAsync(completion);
            return;
        }

        context.Response.ContentType = "text/event-stream";
        await StandIn.WriteSseAsync(context, Chunk(model, new JsonObject { ["role"] = "assistant", ["content"] = "" }, null).ToJsonString());

        if (wantsReasoning)
        {
            if (provider == "ollama")
            {
                var thinking = new[] { "<think>" }.Concat(StandIn.Pieces(reasoning)).Append("</think>");
                foreach (var piece in thinking)
                    await StandIn.WriteSseAsync(context, Chunk(model, new JsonObject { ["content"] = piece }, null).ToJsonString());
            }
            else
            {
                foreach (var piece in StandIn.Pieces(reasoning))
                    await StandIn.WriteSseAsync(context, Chunk(model, new JsonObject { [ReasoningField(provider)] = piece }, null).ToJsonString());
            }
        }

        foreach (var piece in StandIn.Pieces(answer))
            await StandIn.WriteSseAsync(context, Chunk(model, new JsonObject { ["content"] = piece }, null).ToJsonString());

        var includeUsage = body["stream_options"]?["include_usage"]?.GetValue<bool>() ?? false;
        var last = Chunk(model, new JsonObject(), "stop");
        if (includeUsage && provider == "openrouter")
        {
            // OpenRouter：usage 附在最后一个 choice 块上
            last["usage"] = usage;
        }
        await StandIn.WriteSseAsync(context, last.ToJsonString());

        if (includeUsage && provider != "openrouter")
        {
            // 阿里云、火山引擎等：最后单独一个 choices 为空、带 usage 的块
            var usageChunk = Envelope(model, "chat.completion.chunk");
            usageChunk["choices"] = new JsonArray();
            usageChunk["usage"] = usage;
            await StandIn.WriteSseAsync(context, usageChunk.ToJsonString());
        }

        await StandIn.WriteSseAsync(context, "[DONE]");
    }

    private static string ReasoningField(string provider) => provider == "openrouter" ? "reasoning" : "reasoning_content";

    private static JsonObject Envelope(string model, string type) => new()
    {
        ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        ["object"] = type,
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["model"] = model
    };

    private static JsonObject Chunk(string model, JsonObject delta, string? finishReason)
    {
        var chunk = Envelope(model, "chat.completion.chunk");
        chunk["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason });
        return chunk;
    }

    /// <summary>
    /// 取最后一条用户消息的文本与图片描述，并按全部消息估算输入 token 数
    /// </summary>
    private static (string text, List<string> images, int promptTokens) ReadMessages(JsonArray messages)
    {
        var text = string.Empty;
        var images = new List<string>();
        var promptTokens = 0;

        foreach (var message in messages.OfType<JsonObject>())
        {
            var isUser = message["role"]?.GetValue<string>() == "user";
            var messageText = new List<string>();
            var messageImages = new List<string>();

            if (message["content"] is JsonValue value)
            {
                messageText.Add(value.GetValue<string>());
            }
            else if (message["content"] is JsonArray parts)
            {
                foreach (var part in parts.OfType<JsonObject>())
                {
                    if (part["type"]?.GetValue<string>() == "text")
                    {
                        messageText.Add(part["text"]!.GetValue<string>());
                    }
                    else if (part["type"]?.GetValue<string>() == "image_url")
                    {
                        var url = part["image_url"]!["url"]!.GetValue<string>();
                        var separator = url.IndexOf(";base64,", StringComparison.Ordinal);
                        var base64 = url.Substring(separator + ";base64,".Length);
                        messageImages.Add(StandIn.DescribeInlineData(url.Substring("data:".Length, separator - "data:".Length), base64));
                        promptTokens += StandIn.CountTokens(base64);
                    }
                }
            }

            promptTokens += StandIn.CountTokens(string.Join("\n", messageText));
            if (isUser)
            {
                text = string.Join("\n", messageText);
                images = messageImages;
            }
        }

        return (text, images, promptTokens);
    }

    /// <summary>
    /// 按各服务的请求模式检查字段类型，类型不符时返回错误说明（服务端以 400 拒绝）
    /// </summary>
    private static string? Validate(JsonObject body, string provider)
    {
        static bool Is(JsonNode? node, JsonValueKind kind) => node != null && node.GetValueKind() == kind;
        static bool IsBool(JsonNode? node) => Is(node, JsonValueKind.True) || Is(node, JsonValueKind.False);
        static bool IsOptional(JsonObject obj, string name, Func<JsonNode?, bool> check) => !obj.ContainsKey(name) || check(obj[name]);

        if (!Is(body["model"], JsonValueKind.String)) return "model: expected a string";
        if (body["messages"] is not JsonArray) return "messages: expected an array";
        if (!IsOptional(body, "stream", IsBool)) return "stream: expected a boolean";
        // Only the JSON types of temperature, top_p and max_tokens are checked, and the reply
        // never depends on them. finish_reason is always "stop", whereas the real
        // OpenAI-compatible services sample with these values and end a reply cut off by
        // max_tokens with "length".
        foreach (var number in new[] { "temperature", "top_p", "max_tokens" })
        {
            if (!IsOptional(body, number, n => Is(n, JsonValueKind.Number))) return $"{number}: expected a number";
        }
        if (!IsOptional(body, "stream_options", n => n is JsonObject o && IsOptional(o, "include_usage", IsBool)))
            return "stream_options: expected an object with a boolean include_usage";

        switch (provider)
        {
            case "openrouter":
                if (!IsOptional(body, "provider", n => n is JsonObject)) return "provider: expected an object";
                if (body["provider"] is JsonObject preferences)
                {
                    if (!IsOptional(preferences, "order", n => n is JsonArray a && a.All(s => Is(s, JsonValueKind.String))))
                        return "provider.order: expected an array of provider slugs";
                    if (!IsOptional(preferences, "sort", n => Is(n, JsonValueKind.String) && n!.GetValue<string>() is "price" or "throughput" or "latency"))
                        return "provider.sort: expected one of price, throughput, latency";
                }
                if (!IsOptional(body, "reasoning", n => n is JsonObject)) return "reasoning: expected an object";
                break;
            case "aliyun":
                if (!IsOptional(body, "enable_thinking", IsBool)) return "enable_thinking: expected a boolean";
                break;
            case "volcengine":
                if (!IsOptional(body, "thinking", n => n is JsonObject t && Is(t["type"], JsonValueKind.String)
                        && t["type"]!.GetValue<string>() is "enabled" or "disabled" or "auto"))
                    return "thinking.type: expected one of enabled, disabled, auto";
                break;
            case "ollama":
                if (!IsOptional(body, "options", n => n is JsonObject)) return "options: expected an object";
                break;
        }

        return null;
    }
}
