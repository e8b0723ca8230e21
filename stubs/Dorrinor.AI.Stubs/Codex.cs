// 替身服务（stand-in）：Codex 代理——POST /api/codex/ask 与 /api/codex/ask-text 返回 {"result": ...}，
// POST /api/codex/ask-stream 以文本行返回；答复由 prompt、model、reasoningEffort 与可选的 workingDir 计算得出。
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Dorrinor.AI.Stubs;

internal static class Codex
{
    public static async Task HandleAsync(HttpContext context, string action)
    {
        var body = await StandIn.ReadJsonAsync(context) as JsonObject;
        var prompt = body?["prompt"]?.GetValue<string>();
        var model = body?["model"]?.GetValue<string>() ?? string.Empty;
        var effort = body?["reasoningEffort"]?.GetValue<string>() ?? string.Empty;
        var workingDir = body?["workingDir"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(prompt))
        {
            await StandIn.WriteErrorAsync(context, 400, "prompt is required");
            return;
        }
        if (StandIn.TryGetErrorStatus(model, out var status))
        {
            await StandIn.WriteErrorAsync(context, status, $"stand-in error {status} (model)");
            return;
        }

        var lines = new[] { $"[{model} · {effort}] {action}" + (workingDir is null ? "" : $" @ {workingDir}") }.Concat(prompt.Split('\n').Select(line => "> " + line));
        switch (action)
        {
            case "ask":
            case "ask-text":
                await context.Response.WriteAsJsonAsync(new JsonObject { ["result"] = string.Join("\n", lines) });
                break;
            case "ask-stream":
                context.Response.ContentType = "text/plain; charset=utf-8";
                foreach (var line in lines)
                {
                    await context.Response.WriteAsync(line + "\n");
                    await context.Response.Body.FlushAsync();
                }
                break;
            default:
                await StandIn.WriteErrorAsync(context, 404, $"unknown codex action: {action}");
                break;
        }
    }
}
