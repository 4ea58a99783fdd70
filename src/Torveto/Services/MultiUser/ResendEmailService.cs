/*
 * Sends HTML email through Resend's HTTPS API and turns failures into Simplified Chinese messages
 * for display. SendAsync posts a JSON body with from, to, subject and html, using the API key as a
 * bearer token on one shared static HttpClient. On a non-success status, ReadReasonAsync pulls a
 * message or error string out of the reply with ExtractJsonString and tries Localize's keyword
 * table. If nothing matches, it falls back to the raw text or a message chosen by status code.
 * SendAsync catches exceptions and maps them to messages instead of throwing them.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Torveto.Services.MultiUser;

/// <summary>
/// 用 Resend（resend.com）的 HTTPS API 发邮件。HttpClient 复用单例。
///
/// <para><b>发件人配置</b>：由构造参数 <c>from</c> 给出，为空时回退到默认发件地址。</para>
/// </summary>
public sealed class ResendEmailService
{
    /// <summary>
    /// One static client is shared by all instances. Its 30-second timeout surfaces as a
    /// TaskCanceledException, which the OperationCanceledException handler below catches.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    private readonly string _apiKey;
    private readonly string _from;

    /// <summary>
    /// A blank key leaves Enabled false, and a blank sender falls back to the default.
    /// </summary>
    public ResendEmailService(string? apiKey, string from = "Mailer <no-reply@mailer.example>")
    {
        _apiKey = (apiKey ?? string.Empty).Trim();
        _from = string.IsNullOrWhiteSpace(from) ? "Mailer <no-reply@mailer.example>" : from.Trim();
    }

    /// <summary>Resend API Key 已配置？没有就不能发送邮箱验证码。</summary>
    public bool Enabled => _apiKey.Length > 0;

    /// <summary>
    /// JsonPropertyName gives the lowercase keys the API reads. To is an array, here always holding
    /// one trimmed address.
    /// </summary>
    private sealed record SendBody(
        [property: JsonPropertyName("from")] string From,
        [property: JsonPropertyName("to")] string[] To,
        [property: JsonPropertyName("subject")] string Subject,
        [property: JsonPropertyName("html")] string Html);

    /// <summary>
    /// 发送一封 HTML 邮件。成功返回 (true, "")；失败返回 (false, "原因")，原因可直接给
    /// 前端用户 / 作者看（已把 Resend 的技术性回复翻译成中文）。
    /// </summary>
    public async Task<(bool Ok, string Detail)> SendAsync(string to, string subject, string html, CancellationToken ct = default)
    {
        if (!Enabled) return (false, "邮件服务未配置");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.resend.com/emails");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            // JsonContent.Create serializes the record as the JSON request body.
            req.Content = JsonContent.Create(new SendBody(_from, new[] { to.Trim() }, subject, html));

            // A non-success status does not throw here. Only transport failures, timeouts and
            // cancellation reach the catch blocks.
            using var resp = await Http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode) return (true, string.Empty);

            var reason = await ReadReasonAsync(resp);
            return (false, reason);
        }
        catch (OperationCanceledException)
        {
            // This covers both the client's 30-second timeout and cancellation through ct.
            return (false, "连接邮件服务超时，请检查网络后重试");
        }
        catch (HttpRequestException ex)
        {
            // The exception text is logged and also placed in parentheses in the user-facing
            // message.
            App.LogInfo("Resend 请求失败: " + ex.Message);
            return (false, "连不上邮件服务（" + ex.Message + "），请检查网络后重试");
        }
        catch (Exception ex)
        {
            App.LogInfo("Resend 未预期异常: " + ex.GetType().Name + " " + ex.Message);
            return (false, "邮件发送失败，请稍后再试");
        }
    }

    /// <summary>
    /// 把 Resend 的失败回复译成可直接展示给用户 / 作者的简体中文原因。优先匹配已知
    /// 错误语义，回退到 message/error 截取；绝不造假具体错误——兜底是通用但诚实的
    /// "邮件发送失败（原文）"。
    /// </summary>
    private static async Task<string> ReadReasonAsync(HttpResponseMessage resp)
    {
        var body = string.Empty;
        // If the body cannot be read, detail stays empty and the status-code switch below picks
        // the message.
        try { body = await resp.Content.ReadAsStringAsync(); } catch { body = string.Empty; }

        var detail = ExtractJsonString(body, "message");
        // "message" is preferred, and "error" is used only when message is missing or blank.
        if (string.IsNullOrWhiteSpace(detail)) detail = ExtractJsonString(body, "error");
        detail = (detail ?? string.Empty).Trim();

        var localized = Localize(detail);
        if (localized != null) return localized;

        // Long text is cut to 120 characters plus an ellipsis, so a 200-character reply shows its
        // first 120.
        if (detail.Length > 120) detail = detail[..120] + "…";
        return detail.Length > 0
            ? "邮件被拒：" + detail
            : (resp.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    => "邮件服务鉴权失败，请检查 Resend API Key",
                System.Net.HttpStatusCode.UnprocessableEntity
                    => "邮件被拒，请检查发件域名是否已在 Resend 验证",
                System.Net.HttpStatusCode.TooManyRequests
                    => "发信太频繁，稍后再试",
                _ => $"邮件发送失败（HTTP {(int)resp.StatusCode}）",
            });
    }

    /// <summary>Resend 常见 422/401/403/429 回复匹配表。匹配不上返回 null 走兜底。</summary>
    private static string? Localize(string detail)
    {
        if (detail.Length == 0) return null;
        // Rules are tested in order and the first match wins. For example, text mentioning both
        // "api key" and "domain" gets the domain message.
        var d = detail.ToLowerInvariant();

        // 测试模式：发件域未验证，只能发给 Resend 账户所属邮箱。
        if (d.Contains("testing email") || (d.Contains("invalid") && d.Contains("`to`")))
            return "Resend 还在测试模式（发件域名未验证），只发得出给你 Resend 账户里登记的那个邮箱。要发给任意邮箱，请到 Resend 后台验证域名 mailer.example。";
        // 域名没验证（不是收信人问题）。
        if (d.Contains("not verified") || d.Contains("domain"))
            return "发件域名未在 Resend 验证，被拒发。请到 Resend 后台验证 mailer.example。";
        if (d.Contains("api key") || d.Contains("api_key") || d.Contains("unauthorized") || d.Contains("invalid api"))
            return "Resend API Key 无效或已失效，请检查 config.json 里的 ResendApiKey。";
        if (d.Contains("rate") || d.Contains("too many") || d.Contains("429"))
            return "发信太频繁，稍后再试。";
        if (d.Contains("missing required") || d.Contains("from"))
            return "发件地址格式不对（ResendFrom），请检查 config.json。";
        return null;
    }

    /// <summary>从 Resend 的 JSON 回复里抠一个字符串字段（避免拖一个完整 JSON 解析）。</summary>
    private static string? ExtractJsonString(string json, string field)
    {
        if (string.IsNullOrEmpty(json)) return null;
        // The marker needs no whitespace around the colon, so "message":"x" matches but "message":
        // "x" returns null.
        var marker = "\"" + field + "\":\"";
        var i = json.IndexOf(marker, StringComparison.Ordinal);
        if (i < 0) return null;
        i += marker.Length;
        var sb = new System.Text.StringBuilder();
        for (var p = i; p < json.Length; p++)
        {
            var c = json[p];
            // The escapes \n, \r, \t, \", \\ and \/ are decoded. For any other escape, the
            // following character is kept without its backslash.
            if (c == '\\' && p + 1 < json.Length)
            {
                p++;
                sb.Append(json[p] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '"' => '"', '\\' => '\\', '/' => '/', _ => json[p] });
                continue;
            }
            // The first unescaped quote ends the value. If there is no closing quote, the rest of
            // the body is returned.
            if (c == '"') break;
            sb.Append(c);
        }
        return sb.ToString();
    }
}
