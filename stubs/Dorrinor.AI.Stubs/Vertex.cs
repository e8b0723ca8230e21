// 替身服务（stand-in）：Google OAuth2 令牌端点（服务账号 JWT-bearer 授权）与 Vertex AI 的
// generateContent / streamGenerateContent?alt=sse 端点。
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Dorrinor.AI.Stubs;

internal static class Vertex
{
    private const string JwtBearerGrant = "urn:ietf:params:oauth:grant-type:jwt-bearer";
    private static readonly ConcurrentDictionary<string, string> IssuedTokens = new();

    /// <summary>
    /// 令牌端点：对结构完整的 JWT-bearer 授权（RS256 头、iss/scope/aud/iat/exp 声明）签发访问令牌
    /// </summary>
    public static async Task HandleTokenAsync(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        if (form["grant_type"] != JwtBearerGrant)
        {
            await WriteOAuthErrorAsync(context, "unsupported_grant_type", "expected a JWT-bearer grant");
            return;
        }

        var segments = form["assertion"].ToString().Split('.');
        JsonNode? header = null, claims = null;
        try
        {
            // The signature segment only has to be non-empty and is never verified, whereas Google
            // checks it against the service account's public key.
            if (segments.Length == 3 && segments[2].Length > 0)
            {
                header = JsonNode.Parse(DecodeBase64Url(segments[0]));
                claims = JsonNode.Parse(DecodeBase64Url(segments[1]));
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
        }

        var wellFormed = header?["alg"]?.GetValue<string>() == "RS256"
            && claims?["iss"] is JsonValue && claims["scope"] is JsonValue && claims["aud"] is JsonValue
            && claims["iat"] is JsonValue && claims["exp"] is JsonValue
            && claims["exp"]!.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!wellFormed)
        {
            await WriteOAuthErrorAsync(context, "invalid_grant", "malformed or expired JWT assertion");
            return;
        }

        // Issued tokens stay valid for the life of the process and never expire here, although
        // Google's expire after the reported expires_in.
        var token = "ya29.stand-in-" + Guid.NewGuid().ToString("N");
        IssuedTokens[token] = claims!["iss"]!.GetValue<string>();
        await context.Response.WriteAsJsonAsync(new JsonObject
        {
            ["access_token"] = token,
            ["token_type"] = "Bearer",
            ["expires_in"] = 3600
        });
    }

    /// <summary>
    /// /v1/projects/{project}/locations/{region}/publishers/google/models/{model}:generateContent 或 :streamGenerateContent
    /// </summary>
    public static async Task HandleGenerateAsync(HttpContext context, string path)
    {
        var token = StandIn.BearerKey(context);
        if (token == null || !IssuedTokens.ContainsKey(token))
        {
            await WriteGoogleErrorAsync(context, 401, "Request had invalid authentication credentials.", "UNAUTHENTICATED");
            return;
        }

        var segments = path.Split('/');
        var colon = path.LastIndexOf(':');
        if (segments.Length != 10 || segments[4] != "locations" || segments[6] != "publishers" || colon < 0)
        {
            await WriteGoogleErrorAsync(context, 404, $"no such resource: {path}", "NOT_FOUND");
            return;
        }

        var model = path.Substring(path.LastIndexOf('/') + 1, colon - path.LastIndexOf('/') - 1);
        var method = path.Substring(colon + 1);
        if (StandIn.TryGetErrorStatus(model, out var status))
        {
            await WriteGoogleErrorAsync(context, status, $"stand-in error {status} (model)", "FAILED_PRECONDITION");
            return;
        }

        var body = await StandIn.ReadJsonAsync(context) as JsonObject;
        if (body?["contents"] is not JsonArray contents || contents.Count == 0)
        {
            await WriteGoogleErrorAsync(context, 400, "contents: expected a non-empty array", "INVALID_ARGUMENT");
            return;
        }

        var texts = new List<string>();
        var images = new List<string>();
        var promptTokens = 0;
        // Only the last entry of contents is read, so earlier turns never change the reply, unlike
        // Vertex AI, which takes the whole conversation.
        foreach (var part in contents[^1]?["parts"]?.AsArray() ?? new JsonArray())
        {
            if (part?["text"] is JsonValue text)
            {
                texts.Add(text.GetValue<string>());
            }
            else if (part?["inlineData"] is JsonObject inline)
            {
                var data = inline["data"]!.GetValue<string>();
                images.Add(StandIn.DescribeInlineData(inline["mimeType"]!.GetValue<string>(), data));
                promptTokens += StandIn.CountTokens(data);
            }
        }

        var systemText = body["systemInstruction"]?["parts"]?[0]?["text"]?.GetValue<string>() ?? string.Empty;
        var userText = string.Join("\n", texts);
        promptTokens += StandIn.CountTokens(systemText) + StandIn.CountTokens(userText);

        var thinking = body["generationConfig"]?["thinkingConfig"];
        var includeThoughts = thinking?["includeThoughts"]?.GetValue<bool>() ?? false;
        var level = thinking?["thinkingLevel"]?.GetValue<string>();
        var answer = ("收到：" + userText + " " + string.Join(" ", images)).TrimEnd();
        var thought = includeThoughts ? $"用户说的是「{userText}」，推理级别 {level ?? "默认"}。" : string.Empty;
        var usage = new JsonObject
        {
            ["promptTokenCount"] = promptTokens,
            ["candidatesTokenCount"] = StandIn.CountTokens(answer),
            ["thoughtsTokenCount"] = StandIn.CountTokens(thought),
            ["totalTokenCount"] = promptTokens + StandIn.CountTokens(answer) + StandIn.CountTokens(thought)
        };

        if (method == "generateContent")
        {
            var parts = new JsonArray();
            if (includeThoughts) parts.Add(new JsonObject { ["text"] = thought, ["thought"] = true });
            parts.Add(new JsonObject { ["text"] = answer });
            await context.Response.WriteAsJsonAsync(Response(model, parts, "STOP", usage));
        }
        else if (method == "streamGenerateContent" && context.Request.Query["alt"] == "sse")
        {
            context.Response.ContentType = "text/event-stream";
            if (includeThoughts)
            {
                foreach (var piece in StandIn.Pieces(thought))
                    await StandIn.WriteSseAsync(context, Response(model, new JsonArray(new JsonObject { ["text"] = piece, ["thought"] = true }), null, null).ToJsonString());
            }
            foreach (var piece in StandIn.Pieces(answer))
                await StandIn.WriteSseAsync(context, Response(model, new JsonArray(new JsonObject { ["text"] = piece }), null, null).ToJsonString());
            await StandIn.WriteSseAsync(context, Response(model, new JsonArray(new JsonObject { ["text"] = "" }), "STOP", usage).ToJsonString());
        }
        else
        {
            await WriteGoogleErrorAsync(context, 404, $"unknown method: {method}", "NOT_FOUND");
        }
    }

    private static JsonObject Response(string model, JsonArray parts, string? finishReason, JsonObject? usage)
    {
        var candidate = new JsonObject { ["content"] = new JsonObject { ["role"] = "model", ["parts"] = parts }, ["index"] = 0 };
        if (finishReason != null) candidate["finishReason"] = finishReason;
        var response = new JsonObject { ["candidates"] = new JsonArray(candidate), ["modelVersion"] = model };
        if (usage != null) response["usageMetadata"] = usage;
        return response;
    }

    private static string DecodeBase64Url(string segment)
    {
        var base64 = segment.Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
    }

    private static async Task WriteOAuthErrorAsync(HttpContext context, string error, string description)
    {
        context.Response.StatusCode = 400;
        await context.Response.WriteAsJsonAsync(new JsonObject { ["error"] = error, ["error_description"] = description });
    }

    private static async Task WriteGoogleErrorAsync(HttpContext context, int code, string message, string status)
    {
        context.Response.StatusCode = code;
        await context.Response.WriteAsJsonAsync(new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status }
        });
    }
}
