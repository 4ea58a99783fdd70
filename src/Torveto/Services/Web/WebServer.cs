using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Torveto.Services.Web;

/// <summary>
/// 本机 HTTP 服务：只听回环地址（局域网别的机器连不进来），每个连接一个任务并发处理，
/// 每个请求交给 handler，答完即关连接。构造时就开始监听；Dispose 停止。
/// </summary>
public sealed class WebServer : IDisposable
{
    /// <summary>请求头最大字节数。</summary>
    private const int MaxHeaderBytes = 64 * 1024;

    /// <summary>请求体上限：图片 12 MB 再加 multipart 的包装。</summary>
    private const long MaxBodyBytes = 16L * 1024 * 1024;

    private readonly TcpListener _listener;
    private readonly Func<HttpRequest, Task<HttpResponse>> _handler;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>形如 http://127.0.0.1:5174/，带末尾斜杠。</summary>
    public string Origin { get; }

    public WebServer(int port, Func<HttpRequest, Task<HttpResponse>> handler)
    {
        _handler = handler;
        // Binding to IPAddress.Loopback means only this machine can connect. Port 0 lets the OS
        // choose a free port.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        // Read the bound port back so Origin is correct when port 0 was passed in.
        int actual = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Origin = $"http://127.0.0.1:{actual}/";
        // The accept loop runs in the background until Dispose cancels _cts.
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // After Dispose, Stop makes the pending accept throw. The filter turns that into a
            // quiet return, while other socket errors only skip to the next accept.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception) when (_cts.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            // Each connection gets its own task, so a slow client never holds up accepting the
            // next one.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = await ReadRequestAsync(stream, _cts.Token);
                if (request is null) return;
                var response = await _handler(request);
                // HEAD gets the same status and headers, including Content-Length, but no body.
                await WriteResponseAsync(stream, response, request.Method == "HEAD", _cts.Token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or InvalidDataException) { }
        }
    }

    private static async Task<HttpRequest?> ReadRequestAsync(NetworkStream stream, CancellationToken ct)
    {
        // 读到空行为止，余下的字节是请求体的开头。
        var buffer = new byte[8192];
        var head = new MemoryStream();
        int headerEnd = -1;
        while (headerEnd < 0)
        {
            int n = await stream.ReadAsync(buffer, ct);
            if (n == 0) return null;
            head.Write(buffer, 0, n);
            // Pass Length, not the buffer size, because GetBuffer can return more bytes than were
            // written.
            headerEnd = IndexOfBlankLine(head.GetBuffer(), (int)head.Length);
            // The limit is checked only while no blank line has been found, so a header block can
            // pass 64 KB by up to one 8192-byte read before this throws.
            if (headerEnd < 0 && head.Length > MaxHeaderBytes)
                throw new InvalidDataException("请求头太大");
        }

        var all = head.GetBuffer();
        var lines = Encoding.UTF8.GetString(all, 0, headerEnd).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 2) throw new InvalidDataException("请求行不合法");

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            string name = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            // A repeated header keeps all its values, joined with ", ".
            headers[name] = headers.TryGetValue(name, out var old) ? old + ", " + value : value;
        }

        // A missing or non-numeric Content-Length gives an empty body.
        long length = headers.TryGetValue("Content-Length", out var cl) && long.TryParse(cl, out var parsed) ? parsed : 0;
        if (length > MaxBodyBytes)
        {
            // 先答 413（与 HttpResponse.Error 同样的 JSON），网页才能显示原因，而不是连接被断
            await WriteResponseAsync(stream, HttpResponse.Error(413, "请求体太大"), false, ct);
            return null;
        }
        var body = new byte[length];
        // Bytes after the blank line (headerEnd + 4) already belong to the body. For example, with
        // the blank line at 100, 300 bytes read and a length of 500, 196 are copied and 304 are
        // still read.
        int already = (int)Math.Min(head.Length - (headerEnd + 4), length);
        Array.Copy(all, headerEnd + 4, body, 0, already);
        if (already < length)
            await stream.ReadExactlyAsync(body.AsMemory(already), ct);

        string target = first[1];
        int q = target.IndexOf('?');
        // The path is unescaped without turning '+' into a space. Only query keys and values get
        // that, through Decode.
        string path = Uri.UnescapeDataString(q < 0 ? target : target[..q]);
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (q >= 0)
        {
            foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = Decode(eq < 0 ? pair : pair[..eq]);
                // A key without '=' maps to an empty string. A repeated key keeps its last value.
                query[key] = eq < 0 ? string.Empty : Decode(pair[(eq + 1)..]);
            }
        }
        // The method is upper-cased, so the HEAD check above matches any casing the client sent.
        return new HttpRequest(first[0].ToUpperInvariant(), path, query, headers, body);
    }

    private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    private static int IndexOfBlankLine(byte[] data, int length)
    {
        for (int i = 0; i + 3 < length; i++)
            if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                return i;
        return -1;
    }

    private static async Task WriteResponseAsync(NetworkStream stream, HttpResponse response, bool headOnly, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(ReasonPhrase(response.Status)).Append("\r\n");
        // A 204 gets no Content-Type, no Content-Length and no body.
        if (response.Status != 204)
        {
            sb.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(response.Body.Length).Append("\r\n");
        }
        // Connection: close matches the server closing the socket after one response.
        sb.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n");
        foreach (var (name, value) in response.Headers)
            sb.Append(name).Append(": ").Append(value).Append("\r\n");
        sb.Append("\r\n");
        await stream.WriteAsync(Encoding.UTF8.GetBytes(sb.ToString()), ct);
        if (!headOnly && response.Status != 204)
            await stream.WriteAsync(response.Body, ct);
        await stream.FlushAsync(ct);
    }

    private static string ReasonPhrase(int status) => status switch
    {
        200 => "OK", 201 => "Created", 202 => "Accepted", 204 => "No Content",
        400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found",
        405 => "Method Not Allowed", 409 => "Conflict", 413 => "Payload Too Large", 429 => "Too Many Requests",
        500 => "Internal Server Error", 502 => "Bad Gateway", 503 => "Service Unavailable",
        _ => "Status",
    };

    public void Dispose()
    {
        // Cancel before Stop, so the accept loop sees cancellation and returns instead of
        // retrying.
        _cts.Cancel();
        _listener.Stop();
    }
}
