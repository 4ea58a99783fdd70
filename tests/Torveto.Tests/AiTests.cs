/*
 * Runs the AI, proxy, ask, summary and transcription services against an in-process stub started
 * per test, and checks replies by the text the stub echoes back. Direct points the config at the
 * stub's /v1 routes. The proxy test instead registers an account through the stub's auth endpoints
 * with RegisterAsync. It then feeds the session token through the static
 * AiService.ProxyTokenProvider, which it puts back to null afterwards. Each test awaits disposal
 * of its StubServer, so the port is closed when the test ends.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Torveto.Config;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services;
using Torveto.Services.Meeting;
using Xunit;
using ChatMessage = Torveto.Services.AiService.ChatMessage;

namespace Torveto.Tests;

public class AiTests
{
    /// <summary>
    /// The stub's /v1 routes accept any non-empty bearer, so sk-test passes; BaseUrl needs the /v1
    /// suffix because that is where the stub mounts the direct API.
    /// </summary>
    private static AppConfig Direct(StubServer stub) => new() { BaseUrl = stub.BaseUrl + "/v1", ApiKey = "sk-test" };

    [Fact]
    public async Task Chat_plain_and_json_mode_embeddings_and_ping_go_through_the_api()
    {
        await using var stub = await StubServer.StartAsync();
        var ai = new AiService(Direct(stub));
        Assert.True(ai.Enabled);

        var reply = await ai.ChatAsync([new ChatMessage("user", "明天下午三点开会")]);
        Assert.Contains("明天下午三点开会", reply);

        var json = await ai.ChatAsync([new ChatMessage("user", "周五交报告\n记得带上数据")], jsonMode: true);
        using (var doc = JsonDocument.Parse(json))
            Assert.Equal("周五交报告", doc.RootElement.GetProperty("title").GetString());

        var vision = await ai.ChatVisionAsync(new object[]
        {
            new { type = "text", text = "看看这张图" },
            new { type = "image_url", image_url = new { url = "data:image/png;base64," + Convert.ToBase64String(new byte[300]) } },
        }, jsonMode: false, maxTokens: 100);
        Assert.Contains("300 字节", vision);

        // The twelve texts alternate between two strings, so index 0 and index 10 hold the same
        // text and must get equal vectors, while index 0 and index 1 must differ.
        var texts = Enumerable.Range(0, 12).Select(i => i % 2 == 0 ? "咖啡店的拿铁" : "季度财务报告").ToList();
        var vectors = await ai.EmbedAsync(texts);
        Assert.Equal(12, vectors.Count); // 跨两批，顺序不乱
        Assert.Equal(vectors[0], vectors[10]);
        Assert.NotEqual(vectors[0], vectors[1]);

        var (ok, _, message) = await ai.PingAsync();
        Assert.True(ok, message);

        ai.Config.ApiKey = ""; // 设置页清空 Key：下一次调用立刻按新设置
        Assert.False(ai.Enabled);
        var (offOk, _, _) = await ai.PingAsync();
        Assert.False(offOk);
    }

    [Fact]
    public async Task Proxy_mode_uses_the_session_token_and_fails_without_one()
    {
        await using var stub = await StubServer.StartAsync();
        using var http = new HttpClient();
        var login = await RegisterAsync(http, stub.BaseUrl, "proxy@example.com", "proxyuser");
        var config = new AppConfig { AuthServerUrl = stub.BaseUrl, AiUseProxy = true, ApiKey = "" };
        var ai = new AiService(config);
        Assert.True(ai.Enabled);
        try
        {
            // The provider is static, so the finally block resets it to keep it out of later
            // tests. The three steps cover no token, a token the account stub does not know (the
            // proxy routes reject it), and a real session token.
            AiService.ProxyTokenProvider = () => null;
            await Assert.ThrowsAsync<InvalidOperationException>(() => ai.ChatAsync([new ChatMessage("user", "你好")]));
            AiService.ProxyTokenProvider = () => "not-a-session";
            await Assert.ThrowsAsync<HttpRequestException>(() => ai.ChatAsync([new ChatMessage("user", "你好")]));
            AiService.ProxyTokenProvider = () => login.GetProperty("token").GetString();
            Assert.Contains("你好", await ai.ChatAsync([new ChatMessage("user", "你好")]));
        }
        finally { AiService.ProxyTokenProvider = null; }
    }

    /// <summary>
    /// Console.Out is swapped only around the send-code request and is restored in finally. The
    /// six-digit code is then taken from the captured text with a regex. The root element is cloned
    /// so it stays usable without the parsed document.
    /// </summary>
    internal static async Task<JsonElement> RegisterAsync(HttpClient http, string baseUrl, string email, string username)
    {
        // 替身把验证码打印在控制台；测试从控制台输出里取。
        var console = new StringWriter();
        var original = Console.Out;
        Console.SetOut(console);
        try { (await http.PostAsJsonAsync(baseUrl + "/api/auth/send-code", new { email })).EnsureSuccessStatusCode(); }
        finally { Console.SetOut(original); }
        string code = System.Text.RegularExpressions.Regex.Match(console.ToString(), @"验证码：(\d{6})").Groups[1].Value;
        var resp = await http.PostAsJsonAsync(baseUrl + "/api/auth/register-email", new { email, username, password = "password123", code });
        resp.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    [Fact]
    public async Task Ask_answers_with_the_matching_items_as_sources()
    {
        await using var stub = await StubServer.StartAsync();
        using var dir = new TempDataDir();
        var ai = new AiService(Direct(stub));
        // Both items are stored for user u1 and embedded with the same AiService, so the question
        // and the items are compared in one embedding space.
        var repo = new ItemRepository { ScopeUserId = "u1" };
        var vectors = new VectorStore(dir.Path);
        var coffee = DataTests.NewItem("咖啡店", "街角那家咖啡店的拿铁很好喝", DateTime.UtcNow.AddDays(-3));
        var report = DataTests.NewItem("季度报告", "周五前把季度财务报告交给王经理", DateTime.UtcNow.AddDays(-2));
        foreach (var item in new[] { coffee, report })
        {
            repo.Insert(item);
            await vectors.UpsertAsync(ai, MemoryService.WorkspaceId, item.Id, item.Title + "\n" + item.Content, default, ai.EmbeddingModelName, 1);
        }

        var search = new SearchService(repo, vectors, ai);
        var result = await search.AskAsync("哪家咖啡店的拿铁好喝", limit: 3);
        Assert.Equal(coffee.Id, result.Sources.First().Id);
        Assert.DoesNotContain(result.Sources, s => s.Id == report.Id);
        Assert.False(string.IsNullOrWhiteSpace(result.Answer));

        // 筛选把最像的那条排除在外时，不能借它的相似度说「有把握」
        var outside = await search.AskAsync("哪家咖啡店的拿铁好喝", limit: 3,
            filters: new SearchFilters(From: DateTime.UtcNow.AddYears(-5), To: DateTime.UtcNow.AddYears(-4)));
        Assert.Empty(outside.Sources);
        Assert.False(outside.Confident);
    }

    [Fact]
    public async Task Meeting_summarizer_and_segment_transcription_use_the_api()
    {
        await using var stub = await StubServer.StartAsync();
        var config = Direct(stub);
        var summary = await new MeetingSummarizer(new AiService(config)).SummarizeAsync("张三：下周一上线。李四：我来写发布说明。", null);
        Assert.Contains("下周一上线", summary);
        // A default AppConfig has no key, and the summarizer is expected to return an empty string
        // rather than call out.
        Assert.Equal(string.Empty, await new MeetingSummarizer(new AiService(new AppConfig())).SummarizeAsync("有内容", null));

        // The buffer is a 44-byte header plus 64000 data bytes. The expected 2.0 seconds matches
        // 32000 bytes per second, that is 16 kHz 16-bit mono.
        var wav = new byte[44 + 32000 * 2];
        var text = await new ApiSpeechToTextService(config, BuildDefaults.SttModel).TranscribeAsync(wav, "zh");
        Assert.Contains("2.0 秒", text);
        // FreePort hands back a port it has just released, so nothing listens there and the
        // transcription request is expected to throw HttpRequestException.
        var offline = new ApiSpeechToTextService(new AppConfig { BaseUrl = $"http://127.0.0.1:{StubServer.FreePort()}/v1", ApiKey = "k" });
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.TranscribeAsync(wav, "zh"));
    }
}
