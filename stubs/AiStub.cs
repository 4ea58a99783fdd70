// 替身（stubs/，不是拾遗本体）：OpenAI 兼容的 AI 接口和流式语音转写 WebSocket。
// 没有哪个包能“思考”，所以对话的回答只从请求本身算出来（引用原话、描述收到的图片/音频）；
// 向量是真算的：按字和词做哈希词袋并归一化，相近的文本得分相近。
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Torveto.Stubs;

public static class AiStub
{
    /// <summary>
    /// Every vector is 256 long whatever model or dimensions value the request names, whereas real
    /// embedding models return a length set by the model.
    /// </summary>
    public const int Dimensions = 256;

    public static void Map(WebApplication app, string basePath, string asrPath, Func<string, bool> authorize)
    {
        app.MapPost(basePath + "/chat/completions", async (HttpContext ctx) =>
        {
            if (!authorize(Bearer(ctx))) return Results.Json(new { error = new { message = "invalid api key" } }, statusCode: 401);
            // Only messages, model and response_format are read. Sampling settings and tools are
            // ignored, and a request with stream set to true still gets one plain JSON reply
            // instead of server-sent events.
            var body = await JsonNode.ParseAsync(ctx.Request.Body) ?? new JsonObject();
            string reply = Chat(body);
            // Unlike the real chat completions response, this one has no created timestamp and no
            // usage token counts.
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12],
                @object = "chat.completion",
                model = (string?)body["model"],
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
            });
        });

        app.MapPost(basePath + "/embeddings", async (HttpContext ctx) =>
        {
            if (!authorize(Bearer(ctx))) return Results.Json(new { error = new { message = "invalid api key" } }, statusCode: 401);
            var body = await JsonNode.ParseAsync(ctx.Request.Body) ?? new JsonObject();
            var inputs = body["input"] is JsonArray arr ? arr.Select(x => (string?)x ?? "").ToList() : new List<string> { (string?)body["input"] ?? "" };
            // The real embeddings response also carries usage token counts, which this one leaves
            // out.
            return Results.Json(new
            {
                @object = "list",
                model = (string?)body["model"],
                data = inputs.Select((text, i) => new { @object = "embedding", index = i, embedding = Embed(text) }).ToList(),
            });
        });

        app.Map(asrPath, async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (!authorize(Bearer(ctx))) { ctx.Response.StatusCode = 401; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await RunAsrAsync(ws, ctx.RequestAborted);
        });
    }

    /// <summary>Authorization 头里的 Bearer 值，没有时为空串。</summary>
    internal static string Bearer(HttpContext ctx)
    {
        string auth = ctx.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : string.Empty;
    }

    /// <summary>回答：JSON 模式给从原文拼出的对象（或空数组），否则引用最后一句用户话。</summary>
    public static string Chat(JsonNode body)
    {
        var messages = body["messages"]?.AsArray() ?? new JsonArray();
        var last = messages.LastOrDefault(m => (string?)m?["role"] == "user") ?? messages.LastOrDefault();
        var (text, attachments) = Describe(last?["content"]);
        bool json = (string?)body["response_format"]?["type"] == "json_object";
        string all = string.Join("\n", messages.Select(m => Describe(m?["content"]).Text));

        if (attachments.Any(a => a.StartsWith("音频")) && text.Length == 0)
            return "（替身转写）收到" + string.Join("、", attachments);
        if (!json)
        {
            string quoted = text.Length > 60 ? text[..60] + "…" : text;
            string extra = attachments.Count > 0 ? "（附带" + string.Join("、", attachments) + "）" : "";
            return $"（替身回答）你说的是：「{quoted}」{extra}";
        }
        if (Regex.IsMatch(all, "JSON ?数组"))
            return "[]";

        // 记忆整理的提示词把原文放在「用户内容：」后面。
        int at = text.LastIndexOf("用户内容：", StringComparison.Ordinal);
        string source = (at >= 0 ? text[(at + 5)..] : text).Trim();
        string firstLine = source.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
        var obj = new JsonObject
        {
            ["title"] = firstLine.Length > 20 ? firstLine[..20] : firstLine,
            ["summary"] = source.Length > 40 ? source[..40] : source,
            ["tags"] = new JsonArray(),
            ["people"] = new JsonArray(),
            ["event_date"] = "",
            ["todo"] = "",
            ["extracted_text"] = string.Join("、", attachments),
        };
        return obj.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>消息内容：文字拼起来，图片和音频记下种类和大小。</summary>
    private static (string Text, List<string> Attachments) Describe(JsonNode? content)
    {
        var attachments = new List<string>();
        if (content is JsonValue v) return ((string?)v ?? "", attachments);
        var sb = new StringBuilder();
        foreach (var part in content?.AsArray() ?? new JsonArray())
        {
            switch ((string?)part?["type"])
            {
                case "text": sb.Append((string?)part!["text"]); break;
                case "image_url":
                    var (mime, bytes) = DataUrl((string?)part!["image_url"]?["url"]);
                    attachments.Add($"图片（{mime}，{bytes} 字节）");
                    break;
                case "input_audio":
                    var (amime, abytes) = DataUrl((string?)part!["input_audio"]?["data"]);
                    // 16kHz 16 位单声道 WAV：每秒 32000 字节，头 44 字节。
                    attachments.Add($"音频（{amime}，{abytes} 字节，约 {Math.Max(0, abytes - 44) / 32000.0:F1} 秒）");
                    break;
            }
        }
        return (sb.ToString(), attachments);
    }

    private static (string Mime, int Bytes) DataUrl(string? url)
    {
        var m = Regex.Match(url ?? "", @"^data:([^;,]*)(;base64)?,(.*)$", RegexOptions.Singleline);
        if (!m.Success) return ("链接", 0);
        int bytes;
        try { bytes = m.Groups[2].Success ? Convert.FromBase64String(m.Groups[3].Value).Length : m.Groups[3].Value.Length; }
        catch (FormatException) { bytes = 0; }
        return (m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : "未知类型", bytes);
    }

    /// <summary>哈希词袋向量：单字、相邻两字和拉丁词各算一个特征，L2 归一化。</summary>
    public static float[] Embed(string text)
    {
        var vec = new float[Dimensions];
        var features = new List<string>();
        var chars = text.Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).Select(char.ToLowerInvariant).ToArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] > 0x2E80) features.Add(chars[i].ToString());
            if (i + 1 < chars.Length && chars[i] > 0x2E80 && chars[i + 1] > 0x2E80) features.Add(new string(chars, i, 2));
        }
        features.AddRange(Regex.Matches(text.ToLowerInvariant(), "[a-z0-9]+").Select(m => m.Value));
        foreach (var f in features)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(f));
            int index = BitConverter.ToInt32(hash, 0) & (Dimensions - 1);
            vec[index] += (hash[4] & 1) == 0 ? 1f : -1f;
        }
        double norm = Math.Sqrt(vec.Sum(x => (double)x * x));
        if (norm > 0) for (int i = 0; i < vec.Length; i++) vec[i] = (float)(vec[i] / norm);
        return vec;
    }

    /// <summary>
    /// 流式转写协议：run-task → task-started；二进制 PCM → result-generated（每满 1 秒音频一句，
    /// 文字是收到了多少秒音频）；finish-task → 把余下的定稿 → task-finished。
    /// </summary>
    private static async Task RunAsrAsync(WebSocket ws, CancellationToken ct)
    {
        string taskId = "";
        long bytes = 0, reported = 0;
        int sentence = 0;
        var buffer = new byte[64 * 1024];
        while (ws.State == WebSocketState.Open)
        {
            var msg = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                    return;
                }
                msg.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);

            if (r.MessageType == WebSocketMessageType.Binary)
            {
                bytes += msg.Length;
                if (bytes - reported >= 32000) // 每满一秒音频出一句
                {
                    await SendSentenceAsync(sentence++, bytes - reported);
                    reported = bytes;
                }
                continue;
            }

            var cmd = JsonNode.Parse(msg.ToArray());
            string action = (string?)cmd?["header"]?["action"] ?? "";
            taskId = (string?)cmd?["header"]?["task_id"] ?? taskId;
            if (action == "run-task")
                await SendEventAsync("task-started", null);
            else if (action == "finish-task")
            {
                if (bytes > reported) await SendSentenceAsync(sentence++, bytes - reported);
                await SendEventAsync("task-finished", null);
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "finished", ct);
                return;
            }
        }

        Task SendSentenceAsync(int id, long chunk) => SendEventAsync("result-generated", new JsonObject
        {
            ["output"] = new JsonObject
            {
                ["sentence"] = new JsonObject
                {
                    ["sentence_id"] = id,
                    ["text"] = $"第{id + 1}句，收到 {chunk / 32000.0:F1} 秒音频，累计 {bytes / 32000.0:F1} 秒。",
                    ["sentence_end"] = true,
                },
            },
        });

        Task SendEventAsync(string evt, JsonObject? payload)
        {
            var node = new JsonObject
            {
                ["header"] = new JsonObject { ["task_id"] = taskId, ["event"] = evt },
                ["payload"] = payload ?? new JsonObject(),
            };
            return ws.SendAsync(Encoding.UTF8.GetBytes(node.ToJsonString()), WebSocketMessageType.Text, true, ct);
        }
    }
}
