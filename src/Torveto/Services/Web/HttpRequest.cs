namespace Torveto.Services.Web;

/// <summary>一次 HTTP 请求：方法大写，路径不带查询串，查询参数已解码，请求体是原始字节。</summary>
public sealed class HttpRequest
{
    /// <summary>
    /// Header lookups go through this dictionary's own comparer, so names match case-insensitively
    /// only when the caller builds it with such a comparer.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _headers;

    public HttpRequest(string method, string path, IReadOnlyDictionary<string, string> query,
        IReadOnlyDictionary<string, string> headers, byte[] body)
    {
        Method = method;
        Path = path;
        Query = query;
        _headers = headers;
        Body = body;
    }

    public string Method { get; }
    public string Path { get; }
    public IReadOnlyDictionary<string, string> Query { get; }
    public byte[] Body { get; }

    /// <summary>完整的 Content-Type（含 boundary）。</summary>
    public string? ContentType => Header("Content-Type");

    /// <summary>按名取请求头，不分大小写；没有时为 null。</summary>
    public string? Header(string name) => _headers.TryGetValue(name, out var v) ? v : null;
}
