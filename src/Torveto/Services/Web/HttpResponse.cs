using System.Text;
using System.Text.Json;

namespace Torveto.Services.Web;

/// <summary>一次 HTTP 应答。Headers 可以重复同名（Set-Cookie、Content-Security-Policy）。</summary>
public sealed class HttpResponse
{
    private HttpResponse(int status, string contentType, byte[] body)
    {
        Status = status;
        ContentType = contentType;
        Body = body;
    }

    public int Status { get; }
    public string ContentType { get; }
    public byte[] Body { get; }
    /// <summary>
    /// A list rather than a dictionary, so the same header name can be added more than once and
    /// every entry is kept in order.
    /// </summary>
    public List<(string Name, string Value)> Headers { get; } = new();

    public static HttpResponse Json(object? value, int status = 200)
        => JsonRaw(JsonSerializer.Serialize(value, LocalApi.JsonOptions), status);

    public static HttpResponse JsonRaw(string json, int status)
        => new(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));

    /// <summary>错误应答：{"error": "原因"}，网页直接显示这句话。</summary>
    public static HttpResponse Error(int status, string message) => Json(new { error = message }, status);

    public static HttpResponse Bytes(byte[] data, string contentType) => new(200, contentType, data);

    /// <summary>
    /// A 204 carries no body and an empty content type; ServeStatic returns it for /favicon.ico.
    /// </summary>
    public static HttpResponse NoContent() => new(204, string.Empty, Array.Empty<byte>());
}
