/*
 * Tests WebServer by starting it on port 0 with a handler lambda that records the parsed request
 * or builds a response, then talking to it through HttpClient or a raw TCP socket. The tests cover
 * query decoding, header lookup, a large binary body, the oversized-body 413, status codes,
 * content types, repeated headers and HEAD.
 */
using System.Net;
using System.Text;
using Torveto.Services.Web;
using Xunit;

namespace Torveto.Tests;

public class WebServerTests
{
    /// <summary>
    /// Origin carries the port the server actually got and ends with a slash, so relative paths
    /// such as api/items resolve under it.
    /// </summary>
    private static (WebServer Server, HttpClient Client) Start(Func<HttpRequest, Task<HttpResponse>> handler)
    {
        var server = new WebServer(0, handler);
        return (server, new HttpClient { BaseAddress = new Uri(server.Origin) });
    }

    [Fact]
    public async Task Get_arrives_with_decoded_query_and_bare_path()
    {
        HttpRequest? seen = null;
        var (server, client) = Start(r => { seen = r; return Task.FromResult(HttpResponse.Json(new { ok = true })); });
        using (server)
        using (client)
        {
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/$", server.Origin);
            // q is percent-encoded from a string containing a space, and tag is given already
            // encoded as UTF-8 bytes. Both must arrive decoded, and the path must arrive without
            // the query.
            var req = new HttpRequestMessage(HttpMethod.Get, "api/items?q=" + Uri.EscapeDataString("咖啡 店") + "&tag=%E5%BE%85%E5%8A%9E&limit=5");
            req.Headers.Add("X-Torveto-Token", "abc");
            (await client.SendAsync(req)).EnsureSuccessStatusCode();
        }
        Assert.Equal("GET", seen!.Method);
        Assert.Equal("/api/items", seen.Path);
        Assert.Equal("咖啡 店", seen.Query["q"]);
        Assert.Equal("待办", seen.Query["tag"]);
        // Header lookup must ignore case: the header is sent as X-Torveto-Token and read as
        // x-torveto-token.
        Assert.Equal("abc", seen.Header("x-torveto-token"));
        Assert.Empty(seen.Body);
    }

    [Fact]
    public async Task Large_post_body_arrives_byte_for_byte_and_oversized_body_gets_413()
    {
        // 13 MB of seeded random bytes must arrive unchanged. The raw request below claims
        // 17,000,000 bytes, so the server's limit lies between the two.
        var payload = new byte[13 * 1024 * 1024];
        new Random(7).NextBytes(payload);
        byte[]? received = null;
        string? contentType = null;
        var (server, client) = Start(r => { received = r.Body; contentType = r.ContentType; return Task.FromResult(HttpResponse.NoContent()); });
        using (server)
        using (client)
        {
            var content = new ByteArrayContent(payload);
            content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=xyz");
            var resp = await client.PostAsync("api/ingest", content);
            Assert.Equal(HttpStatusCode.NoContent, resp.StatusCode);

            // 超过上限：先答 413 再关连接
            using var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", new Uri(server.Origin).Port);
            var stream = tcp.GetStream();
            // Only headers are sent and no body follows, so the 413 is decided from Content-Length
            // alone. ReadToEndAsync returns once the server closes the socket.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("POST /api/ingest HTTP/1.1\r\nHost: x\r\nContent-Length: 17000000\r\n\r\n"));
            var reply = await new StreamReader(stream).ReadToEndAsync();
            Assert.StartsWith("HTTP/1.1 413", reply);
            Assert.EndsWith("{\"error\":\"请求体太大\"}", reply);
        }
        Assert.Equal("multipart/form-data; boundary=xyz", contentType);
        Assert.True(payload.AsSpan().SequenceEqual(received));
    }

    [Fact]
    public async Task Responses_keep_status_type_and_repeated_headers_and_head_has_no_body()
    {
        var (server, client) = Start(r =>
        {
            var resp = r.Path switch
            {
                "/err" => HttpResponse.Error(401, "未登录"),
                "/img" => HttpResponse.Bytes(new byte[] { 1, 2, 3 }, "image/png"),
                _ => HttpResponse.Json(new { 名字 = "拾遗" }, 202),
            };
            // The two Set-Cookie entries on one response must go out as separate headers, not
            // merged into one.
            resp.Headers.Add(("Set-Cookie", "a=1"));
            resp.Headers.Add(("Set-Cookie", "b=2"));
            return Task.FromResult(resp);
        });
        using (server)
        using (client)
        {
            var err = await client.GetAsync("err");
            Assert.Equal(HttpStatusCode.Unauthorized, err.StatusCode);
            Assert.Contains("未登录", await err.Content.ReadAsStringAsync());
            Assert.Equal(new[] { "a=1", "b=2" }, err.Headers.GetValues("Set-Cookie"));

            var img = await client.GetAsync("img");
            Assert.Equal("image/png", img.Content.Headers.ContentType!.MediaType);
            Assert.Equal(new byte[] { 1, 2, 3 }, await img.Content.ReadAsByteArrayAsync());

            var json = await client.GetAsync("x");
            Assert.Equal(HttpStatusCode.Accepted, json.StatusCode);
            // The status 202 is kept, and the JSON is written as UTF-8 with the Chinese key and
            // value unescaped.
            Assert.Equal("{\"名字\":\"拾遗\"}", Encoding.UTF8.GetString(await json.Content.ReadAsByteArrayAsync()));

            var head = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "img"));
            // HEAD reports the length a GET body would have, 3, but sends no bytes.
            Assert.Equal(3, head.Content.Headers.ContentLength);
            Assert.Empty(await head.Content.ReadAsByteArrayAsync());
        }
    }
}
