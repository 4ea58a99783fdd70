/*
 * Serves the app's local web page and JSON API. HandleAsync sends paths outside /api/ to the
 * embedded static files and the rest to RouteApiAsync. That router checks the per-launch token,
 * the loopback Host and Origin, the JSON content type and the login state before matching path and
 * method. Records go through the account-scoped ItemRepository and MemoryService. Chat, reminders,
 * sync, settings and the island helper are reached through static App services. A page loaded with
 * ?k= receives the token cookie that later API calls need. Cloud login and mail are relayed to the
 * account server, and StartHousekeeping runs periodic AI-guided tidying.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services.MultiUser;
using Torveto.Services.Reminder;
using ChatMessage = Torveto.Services.AiService.ChatMessage;

namespace Torveto.Services.Web;

// 本地 HTTP 接口。网页所有功能都走这里：保存、列出、详情、搜索、删除。
// 只听回环地址，局域网别的机器连不进来。
public sealed class LocalApi
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// These static clients are reused across requests. Each send times out after 60 seconds, and
    /// the resulting exception is turned into a 502 by the calling proxy method's catch.
    /// </summary>
    private static readonly HttpClient MailHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>原生认证代理（云端）用的 HTTP。</summary>
    private static readonly HttpClient NativeHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Handles ingest, update, delete, merge and the full wipe. It also exposes the AI client, the
    /// record repository and the chat sync store used throughout this class.
    /// </summary>
    private readonly MemoryService _memory;
    /// <summary>
    /// Answers questions and chat turns. Both kinds of result are shaped for the page through
    /// ToPublic and ReferencesOf.
    /// </summary>
    private readonly SearchService _search;

    /// <summary>
    /// 接口层的读写也必须带上账号隔离：列表/搜索/详情只看得到当前账号的数据。
    /// </summary>
    private readonly ItemRepository _repo;

    /// <summary>每次请求都按「当前登录账号」新建。账号切换后这里会跟着变。</summary>
    private RelationRepository Relations => new() { ScopeUserId = _repo.ScopeUserId };
    /// <summary>
    /// Assigned from outside after construction. While it is null, the status route reports sync as
    /// disabled and the sync-now route returns 400.
    /// </summary>
    public Torveto.Services.Sync.SyncService? Sync { get; set; }
    /// <summary>
    /// A long-lived chat store used for history, clearing and tidy counts. Its ScopeUserId is
    /// reassigned to the current account before each use, because the logged-in account can change
    /// while this object lives.
    /// </summary>
    private readonly SyncStore _sync = new();

    /// <summary>
    /// Embedded static resources are loaded once here, so the set of served page files is fixed for
    /// the lifetime of this instance.
    /// </summary>
    public LocalApi(MemoryService memory, SearchService search, ItemRepository repo)
    {
        _memory = memory;
        _search = search;
        _repo = repo;
        LoadStaticFiles();
    }

    // -------- 分发 --------

    public async Task<HttpResponse> HandleAsync(HttpRequest request)
    {
        // Exceptions that escape static or API handling are logged with their type and message.
        // The client only gets a generic 500.
        try
        {
            // Only paths that begin with /api/ are routed as API. Anything else, including a bare
            // /api, is treated as a static file request.
            if (!request.Path.StartsWith("/api/", StringComparison.Ordinal))
                return ServeStatic(request);
            return await RouteApiAsync(request);
        }
        catch (Exception ex)
        {
            App.LogInfo($"接口异常 {request.Method} {request.Path}: {ex.GetType().Name} {ex.Message}");
            return HttpResponse.Error(500, "内部错误");
        }
    }

    private async Task<HttpResponse> RouteApiAsync(HttpRequest request)
    {
        // Trailing slashes are removed, so /api/items/ and /api/items match the same route. Every
        // later comparison uses this trimmed path.
        var path = request.Path.TrimEnd('/');
        var method = request.Method;

        // 以下所有 /api/* 接口都需要本机令牌，防止浏览器被诱导离开回环地址访问本机服务。
        if (!HasLocalToken(request))
            return HttpResponse.Error(401, "未授权");

        if (!IsLoopbackHost(request.Header("Host")))
            return HttpResponse.Error(403, "只允许回环访问");

        // Requests without an Origin header pass, such as same-origin GETs or non-browser clients.
        // When the header is present, it must parse as an absolute URI with a loopback host.
        var origin = request.Header("Origin");
        if (!string.IsNullOrEmpty(origin) && !IsLoopbackOrigin(origin))
            return HttpResponse.Error(403, "来源不允许");

        // 写接口必须带 JSON Content-Type；/api/ingest 支持 multipart 富输入需单独处理。
        var isWrite = method is "POST" or "PATCH";
        // Example: a POST to /api/chat with text/plain gets 415, while a multipart POST to
        // /api/ingest passes here and is parsed later. DELETE is not counted as a write, so it
        // needs no content type.
        if (isWrite && path != "/api/ingest" && !(request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            return HttpResponse.Error(415, "请求必须是 application/json");

        // 除健康检查（网页判断本机服务在不在）、auth 自身（那里要先能访问才能登录）外，其余 /api/* 都要求已登录。
        if (path != "/api/health" && !path.StartsWith("/api/auth/", StringComparison.Ordinal)
            && !AuthService.IsAuthenticated)
            return HttpResponse.Error(401, "未登录");

        // 账号相关的接口先处理
        if (path.StartsWith("/api/auth/", StringComparison.Ordinal))
            return await AuthRouteAsync(request, path, method);
        // 邮箱请求转发到账号服务端
        if (path.StartsWith("/api/mail/", StringComparison.Ordinal))
            return await MailProxyAsync(request, path);

        // Exact path and method pairs are tried in order. Prefix routes come last, so
        // /api/relations/meta and /api/items are matched before the relation-delete and per-item
        // handlers.
        if (path == "/api/health" && method == "GET")
            return HttpResponse.Json(Health());
        if (path == "/api/items" && method == "GET")
            return HttpResponse.Json(ListItems(request));
        if (path == "/api/search" && method == "POST")
            return await SearchAsync(request);
        if (path == "/api/tags" && method == "GET")
            return HttpResponse.Json(Tags());
        if (path == "/api/digest" && method == "GET")
            return HttpResponse.Json(Digest());
        if (path == "/api/review/todo" && method == "POST")
            return ReviewTodo(request);
        if (path == "/api/review/report" && method == "POST")
            return await ReviewReportAsync();
        if (path == "/api/ingest" && method == "POST")
            return Ingest(request);
        if (path == "/api/greeting" && method == "GET")
            return HttpResponse.Json(Greeting());
        if (path == "/api/proactive" && method == "GET")
            return await ProactiveAsync();
        if (path == "/api/export" && method == "GET")
            return HttpResponse.Json(Export());
        if (path == "/api/merge" && method == "POST")
            return await MergeAsync(request);
        if (path == "/api/chat" && method == "POST")
            return await ChatAsync(request);
        if (path == "/api/chat/history" && method == "GET")
            return ChatHistory();
        if (path == "/api/chat/clear" && method == "POST")
            return ChatClear();
        // When sync is not set, an anonymous object replaces the snapshot so the page still
        // receives an enabled flag and a reason.
        if (path == "/api/sync/status" && method == "GET")
            return HttpResponse.Json(Sync?.Snapshot() ?? new { enabled = false, error = "同步未初始化" });
        if (path == "/api/sync/now" && method == "POST")
            return await SyncNowAsync();
        if (path == "/api/settings" && method == "GET")
            return HttpResponse.Json(Settings());
        if (path == "/api/settings" && method == "POST")
            return await SaveSettings(request);
        if (path == "/api/island/status" && method == "GET")
            return await IslandStatusAsync();
        if (path == "/api/island/control" && method == "POST")
            return await IslandControlAsync(request);
        if (path == "/api/reminders" && method == "GET")
            return HttpResponse.Json(Reminders());
        if (path == "/api/reminders/done" && method == "POST")
            return ReminderDone(request);
        if (path == "/api/reminders/snooze" && method == "POST")
            return ReminderSnooze(request);
        if (path == "/api/reminders/tick" && method == "POST")
            return await ReminderTickAsync();
        if (path == "/api/reminders/fire" && method == "POST")
            return ReminderFire();
        if (path == "/api/ai/ping" && method == "GET")
            return await AiPingAsync();
        if (path == "/api/relations/meta" && method == "GET")
            return HttpResponse.Json(RelationsMeta());
        // Any other path under /api/relations/ is treated as a relation id; RelationRoute accepts
        // only DELETE for it.
        if (path.StartsWith("/api/relations/", StringComparison.Ordinal))
            return RelationRoute(request, path);
        // Both the /api/items/ and /api/records/ prefixes reach the same per-item handler, which
        // strips whichever prefix matched.
        if (path.StartsWith("/api/items/", StringComparison.Ordinal) || path.StartsWith("/api/records/", StringComparison.Ordinal))
            return await ItemRouteAsync(request, path);

        // Unmatched paths end here, and so do known paths called with the wrong method.
        return HttpResponse.Error(404, "找不到这个接口");
    }

    /// <summary>
    /// Reachable before login because the login check above exempts it. The page uses it to tell
    /// whether the local service is running and whether AI is enabled.
    /// </summary>
    object Health() => new { status = "ok", ai_enabled = App.Config.AiEnabled, app = "torveto", platform = "windows" };

    /// <summary>
    /// 直接用 .NET 的 HTTP 去调云端。原生认证代理只需要能发请求、回状态码和正文。
    /// </summary>
    private async Task<(int Status, string Text)> NativeCloudAsync(string method, string path, byte[]? body)
    {
        // Throws when no account server is configured. NativeProxyAsync catches this and answers
        // 502 with the message.
        var baseUrl = (App.Config.AuthServerUrl ?? string.Empty).TrimEnd('/');
        if (baseUrl.Length == 0) throw new InvalidOperationException("没有配置账号服务端");
        using var msg = new HttpRequestMessage(new HttpMethod(method), baseUrl + path);
        // A null or empty body sends no content, so relayed GETs carry no Content-Type. Any other
        // body is decoded as UTF-8 and labelled application/json.
        if (body != null && body.Length > 0)
            msg.Content = new StringContent(Encoding.UTF8.GetString(body), Encoding.UTF8, "application/json");
        using var resp = await NativeHttp.SendAsync(msg);
        var text = await resp.Content.ReadAsStringAsync();
        // The cloud's status and raw text are returned as they are, including error statuses; only
        // network failures or timeouts throw.
        return ((int)resp.StatusCode, text);
    }

    /// <summary>原生认证代理：转发云端的 <c>/api/auth/native/*</c> 接口，并顺手做收尾动作。</summary>
    private async Task<HttpResponse> NativeProxyAsync(string method, string path, byte[]? body)
    {
        try
        {
            // The side effects below run only on specific paths with status 200. The cloud
            // response is then relayed to the page either way.
            var (status, text) = await NativeCloudAsync(method, path, body);

            // start：把浏览器 URL 交给系统默认浏览器打开
            if (path == "/api/auth/native/start" && status == 200)
            {
                // If the start response is malformed, only the browser launch is skipped; the page
                // still receives the same text and status.
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    if (doc.RootElement.TryGetProperty("url", out var u) && u.GetString() is { Length: > 0 } url)
                        OpenExternal(url);
                }
                catch { /* 响应坏了也不阻塞主流程 */ }
            }

            // poll/register：登录成功时把会话收进本机
            if (path == "/api/auth/native/poll" || path == "/api/auth/native/register")
                if (status == 200) ApplyNativeSession(text);

            // The raw text goes out without re-serializing, so the page receives exactly the JSON,
            // or non-JSON, that the cloud returned, along with the cloud's status.
            return HttpResponse.JsonRaw(text, status);
        }
        catch (Exception ex)
        {
            return HttpResponse.Error(502, "账号服务连接失败：" + ex.Message);
        }
    }

    /// <summary>从认证代理的响应里读出会话，落进 AuthService。</summary>
    private static void ApplyNativeSession(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // A session is applied only when the status field is the string complete. Pending or
            // other states returned while polling leave local auth untouched.
            if (!root.TryGetProperty("status", out var s) || s.GetString() != "complete") return;

            string? token = root.TryGetProperty("token", out var t) ? t.GetString() : null;
            string? id = root.TryGetProperty("id", out var i) ? i.GetString() : null;
            string? username = root.TryGetProperty("username", out var u) ? u.GetString() : null;
            string? email = root.TryGetProperty("email", out var e) ? e.GetString() : null;

            // Token, id and username must all be non-blank. Email is optional and is passed as
            // null when it is absent.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(username)) return;

            AuthService.AcceptCloudSession(token!, id!, username!, email);
        }
        catch
        {
            /* 坏响应不抛，这里只是顺手收会话 */
        }
    }

    private static void OpenExternal(string url)
    {
        try
        {
            // With UseShellExecute the URL is handed to the shell, which opens it in the default
            // browser. A failure is only logged.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.LogInfo("打开浏览器失败：" + ex.Message);
        }
    }

    /// <summary>把邮箱请求转发到账号服务端。</summary>
    private async Task<HttpResponse> MailProxyAsync(HttpRequest request, string path)
    {
        // The sync token is sent as a bearer credential. A missing token gives 401 before any
        // network call is made, and a missing server URL gives 500.
        var token = AuthService.SyncToken;
        if (string.IsNullOrWhiteSpace(token)) return HttpResponse.Error(401, "未登录");
        var baseUrl = (App.Config.AuthServerUrl ?? string.Empty).TrimEnd('/');
        if (baseUrl.Length == 0) return HttpResponse.Error(500, "没有配置账号服务端");
        try
        {
            // The incoming method and the full /api/mail/... path are appended unchanged to the
            // server base URL, so the server sees the same path the page used.
            using var msg = new HttpRequestMessage(new HttpMethod(request.Method), baseUrl + path);
            msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            if (request.Body.Length > 0)
                msg.Content = new StringContent(Encoding.UTF8.GetString(request.Body), Encoding.UTF8, "application/json");
            using var resp = await MailHttp.SendAsync(msg);
            var text = await resp.Content.ReadAsStringAsync();
            return HttpResponse.JsonRaw(text, (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            return HttpResponse.Error(502, "邮箱服务连接失败：" + ex.Message);
        }
    }

    private async Task<HttpResponse> AuthRouteAsync(HttpRequest request, string path, string method)
    {
        // Takes everything after /api/auth/; for example, /api/auth/native/poll gives native/poll.
        // These routes are reachable before login because of the exemption in RouteApiAsync.
        var sub = path[("/api/auth/".Length)..];
        switch (sub)
        {
            case "me":
                if (method == "GET") return HttpResponse.Json(AuthMe());
                break;
            case "send-code":
                if (method == "POST") return await SendCodeAsync(request);
                break;
            case "verify-code":
                if (method == "POST") return VerifyCode(request);
                break;
            case "register":
                // Plain register and login-local remain as named routes that always refuse.
                // Callers get an explanatory message rather than a 404.
                if (method == "POST") return HttpResponse.Error(400, "注册必须走邮箱验证码，请用 /api/auth/register-email");
                break;
            case "register-email":
                if (method == "POST") return RegisterEmail(request);
                break;
            case "login":
                if (method == "POST") return Login(request);
                break;
            case "saved-login":
                if (method == "GET") return SavedLogin();
                break;
            case "login-local":
                if (method == "POST") return HttpResponse.Error(403, "本机记忆库不能作为登录方式，请使用邮箱注册或登录");
                break;
            // 原生认证代理：转发到云端
            case "native/providers":
                // native/providers and app/latest are forwarded as bodiless GETs to cloud paths
                // that differ from the local suffix. start, poll and register forward the request
                // body as it is.
                if (method == "GET") return await NativeProxyAsync("GET", "/api/auth/providers", null);
                break;
            case "app/latest":
                if (method == "GET") return await NativeProxyAsync("GET", "/api/app/latest", null);
                break;
            case "native/start":
                if (method == "POST") return await NativeProxyAsync("POST", "/api/auth/native/start", request.Body);
                break;
            case "native/poll":
                if (method == "POST") return await NativeProxyAsync("POST", "/api/auth/native/poll", request.Body);
                break;
            case "native/register":
                if (method == "POST") return await NativeProxyAsync("POST", "/api/auth/native/register", request.Body);
                break;
            case "delete":
                if (method == "POST")
                {
                    // A missing password is sent as an empty string, leaving DeleteAccount to
                    // decide the outcome.
                    var (ok, msg) = AuthService.DeleteAccount(BodyString(ParseJsonBody(request), "password") ?? string.Empty);
                    // On success the local records are burned first. A failure there is only
                    // logged, and the local account data is still cleared afterwards.
                    if (ok)
                    {
                        // 账号没了，本机已经记下的记忆也一起删掉，别让下一个登录的人看见
                        try { _memory.BurnAll(); }
                        catch (Exception ex) { App.LogInfo("删除账号时清本机数据失败: " + ex.Message); }
                        AuthService.ClearLocalAccountData();
                    }
                    return ok ? HttpResponse.Json(new { ok = true }) : HttpResponse.Error(400, msg);
                }
                break;
            case "logout":
                if (method == "POST")
                {
                    AuthService.Logout();
                    return HttpResponse.Json(new { ok = true });
                }
                break;
        }
        return HttpResponse.Error(404, "找不到这个接口");
    }

    /// <summary>
    /// Reports state even when logged out, in which case the user fields are null and is_local is
    /// false. The session expiry uses the round-trip ISO format.
    /// </summary>
    object? AuthMe()
    {
        var cur = AuthService.CurrentUser;
        bool authed = AuthService.IsAuthenticated;
        var session = AuthService.SessionExpiresAt;
        return new
        {
            authenticated = authed,
            id = AuthService.CurrentUserId,
            username = cur?.Username,
            email = cur?.Email,
            is_local = cur?.IsLocal ?? false,
            session_expires_at = session?.ToString("o"),
            email_configured = AuthService.EmailConfigured,
        };
    }

    /// <summary>
    /// Returns null when the body is missing or the property is absent. A present JSON null also
    /// gives null.
    /// </summary>
    private static string? BodyString(JsonElement? body, string name)
        => body is { } b && b.TryGetProperty(name, out var v) ? v.GetString() : null;

    /// <summary>
    /// Accepts a JSON number that fits in Int32 or a numeric string. For example, 30 or "30" gives
    /// 30, while 2.5, "abc" or true returns the fallback.
    /// </summary>
    private static int BodyInt(JsonElement? body, string name, int fallback)
    {
        if (body is not { } doc || !doc.TryGetProperty(name, out var value)) return fallback;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number :
               value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Strings go through bool.TryParse, so "TRUE" is true but "yes" is false rather than the
    /// fallback. Any non-zero number is true. Null, objects and arrays return the fallback.
    /// </summary>
    private static bool BodyBool(JsonElement? body, string name, bool fallback)
    {
        if (body is not { } doc || !doc.TryGetProperty(name, out var value)) return fallback;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var b) && b,
            JsonValueKind.Number => value.TryGetDouble(out var d) && d != 0,
            _ => fallback,
        };
    }

    /// <summary>
    /// A failed send returns 400 with the same ok and message shape as a success, so the page can
    /// show the service's text either way.
    /// </summary>
    private async Task<HttpResponse> SendCodeAsync(HttpRequest request)
    {
        var email = BodyString(ParseJsonBody(request), "email");
        if (string.IsNullOrWhiteSpace(email)) return HttpResponse.Error(400, "请填写邮箱");
        var (ok, msg) = await AuthService.SendVerificationCodeAsync(email);
        return HttpResponse.Json(new { ok, message = msg }, ok ? 200 : 400);
    }

    private HttpResponse VerifyCode(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        var email = BodyString(body, "email");
        var code = BodyString(body, "code");
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code))
            return HttpResponse.Error(400, "请填写邮箱和验证码");
        var (ok, msg) = AuthService.VerifyCode(email, code);
        return HttpResponse.Json(new { ok, verified = ok, message = msg }, ok ? 200 : 400);
    }

    private HttpResponse RegisterEmail(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        var email = BodyString(body, "email");
        var username = BodyString(body, "username");
        var password = BodyString(body, "password");
        var code = BodyString(body, "code");
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(code))
            return HttpResponse.Error(400, "请填写邮箱、用户名、密码和验证码");
        // 默认选中「保持登录」。
        bool keep = BodyBool(body, "keep_logged_in", true);
        // keep_logged_in defaults to true and remember_password to false. A form that omits both
        // keeps the session but stores no password.
        bool remember = BodyBool(body, "remember_password", false);
        var (ok, msg, user) = AuthService.RegisterWithEmail(email, username, password, code, keep);
        // The stored password is touched only after a successful registration. Success without
        // remember clears any password saved earlier.
        if (ok)
        {
            if (remember) AuthService.RememberPassword(email, password);
            else AuthService.ForgetPassword();
        }
        // user is a fresh AuthMe snapshot rather than the returned user object, so the page gets
        // the same shape as /api/auth/me.
        return HttpResponse.Json(new { ok, message = msg, user = user == null ? null : AuthMe() }, ok ? 200 : 400);
    }

    private HttpResponse Login(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        var account = BodyString(body, "account");
        var password = BodyString(body, "password");
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrEmpty(password))
            return HttpResponse.Error(400, "请填写用户名或邮箱，以及密码");
        bool keep = BodyBool(body, "keep_logged_in", true);
        bool remember = BodyBool(body, "remember_password", false);
        var (ok, msg, user) = AuthService.Login(account, password, keep);
        // The failure log line records the account name and leaves out the password.
        if (!ok) App.LogInfo("登录失败 account=" + account);
        if (ok)
        {
            if (remember) AuthService.RememberPassword(account, password);
            else AuthService.ForgetPassword();
            App.LogInfo($"登录成功（保持登录={keep}，记住密码={remember}）");
        }
        return HttpResponse.Json(new { ok, message = msg, user = user == null ? null : AuthMe() }, ok ? 200 : 400);
    }

    private HttpResponse SavedLogin()
    {
        var saved = AuthService.LoadRemembered();
        // Exposes only whether a login is remembered and which account it is for; no password is
        // returned here.
        return HttpResponse.Json(new { remembered = saved.HasValue, account = saved?.account ?? string.Empty });
    }

    // -------- 记忆收集 --------

    object ListItems(HttpRequest request)
    {
        // Missing query values become empty strings. limit and offset fall back to 100 and 0 when
        // they are absent or not integers.
        var q = Query(request, "q");
        var tag = Query(request, "tag");
        var projectId = Query(request, "project_id");
        var eventId = Query(request, "event_id");
        var limit = QueryInt(request, "limit", 100);
        var offset = QueryInt(request, "offset", 0);

        // 有关系型筛选时走另一条路径（ListByRelation），否则走原来的分页列表。
        var (items, total) = string.IsNullOrWhiteSpace(projectId) && string.IsNullOrWhiteSpace(eventId)
            ? _repo.List(q, tag, limit, offset)
            : _repo.ListByRelation(projectId, eventId, limit, offset);

        // has_more uses the offset clamped at zero. For example, offset -5, 20 items returned and
        // total 50 gives 0 + 20 < 50, so more remain.
        var safeOffset = Math.Max(0, offset);
        return new
        {
            items = items.Select(ToPublic).ToList(),
            total,
            has_more = safeOffset + items.Count < total,
        };
    }

    async Task<HttpResponse> SearchAsync(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        string? query = null;
        // Defaults to 5 sources. limit is taken only when it is a JSON integer, so a string "10"
        // is ignored here, unlike with BodyInt.
        var limit = 5;
        if (body is { } doc)
        {
            if (doc.TryGetProperty("query", out var q)) query = q.GetString();
            if (doc.TryGetProperty("limit", out var l) && l.TryGetInt32(out var num)) limit = num;
        }
        if (string.IsNullOrWhiteSpace(query))
            return HttpResponse.Error(400, "请输入问题");

        var filters = ParseSearchFilters(body);
        // Filters are null when the body carries none, and the search then runs unfiltered.
        var result = await _search.AskAsync(query, limit, filters: filters);
        return HttpResponse.Json(new
        {
            answer = result.Answer,
            sources = result.Sources.Select(ToPublic).ToList(),
            references = ReferencesOf(result),
            confident = result.Confident,
            query_type = result.QueryType,
        });
    }

    /// <summary>
    /// 从请求体里解析筛选条件。前端没传 <c>filters</c> 时一律当「没筛选」（返回 null）。
    ///
    /// 只有明确出现、值合法的字段才生效：
    /// <list type="bullet">
    ///   <item><c>from</c>/<c>to</c> 解析失败时该字段按「没填」处理，而不是报错——
    ///         筛选是附加信息，填错了不该连检索一起废掉。</item>
    /// </list>
    /// </summary>
    static SearchFilters? ParseSearchFilters(JsonElement? body)
    {
        // Both the body and its filters member must be JSON objects; anything else means no
        // filtering.
        if (body is not { ValueKind: JsonValueKind.Object } doc) return null;
        if (!doc.TryGetProperty("filters", out var f) || f.ValueKind != JsonValueKind.Object) return null;

        // Trims string values and treats blank or non-string values as absent, so a numeric tag
        // becomes null.
        string? Str(string name)
            => f.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
               && !string.IsNullOrWhiteSpace(v.GetString())
                ? v.GetString()!.Trim() : null;

        // A flag is on only for JSON true or a string that parses as true. false, a missing key
        // and other kinds all leave it off.
        bool Flag(string name)
            => f.TryGetProperty(name, out var v) &&
               (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b) && b));

        // Values are parsed with DateTimeOffset and converted to UTC. A value without an offset is
        // read in the local offset, and an unparseable one is dropped without error.
        DateTime? Instant(string name)
        {
            var raw = Str(name);
            return raw != null && DateTimeOffset.TryParse(raw, out var p) ? p.UtcDateTime : null;
        }

        var sf = new SearchFilters(
            From: Instant("from"),
            To: Instant("to"),
            ContentType: Str("content_type"),
            SourceType: Str("source_type"),
            Tag: Str("tag"),
            TodoOnly: Flag("todo_only"),
            ProjectId: Str("project_id"),
            EventId: Str("event_id"));
        // When every field ends up empty, null is returned so the search behaves exactly as if no
        // filters were sent.
        return sf.IsEmpty ? null : sf;
    }

    /// <summary>
    /// 「整库的项目和事件」——知识页左栏的数据源。
    ///
    /// 注意：这里反映的是<b>库</b>，不是过滤结果——切换关键词后左栏不该跟着变。
    /// </summary>
    object RelationsMeta()
    {
        // Relations builds a fresh repository with the same ScopeUserId as _repo, so the counts
        // cover only the current account's projects and events.
        var (projects, events) = Relations.ListMeta();
        return new
        {
            projects = projects.Select(x => new { id = x.Id, count = x.Count }).ToList(),
            events = events.Select(x => new { id = x.Id, count = x.Count }).ToList(),
        };
    }

    object Tags()
    {
        // Vocabulary tags come first in their own order, followed by stored tags not already
        // present, in repository order.
        var list = new List<string>();

        // 第一梯队：词典标签。和其它地方用同一份 MemoryService.TagVocabulary，
        // 筛选条和补全才不会各说各话。
        foreach (var t in MemoryService.TagVocabulary)
            AddTag(list, t);

        // 第二梯队：库里实际用到的，只去重。
        try
        {
            foreach (var t in _repo.AllTags())
                AddTag(list, t);
        }
        catch (Exception) { /* 读不到实际标签时只给词典标签，别让列表接口挂掉 */ }

        return new { tags = list };
    }

    static void AddTag(List<string> list, string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return;
        var clean = tag.Trim();
        if (clean.Length == 0) return;
        // Deduplication compares trimmed tags ordinally and with case. " work" and "work" merge,
        // but "Work" and "work" stay as two entries.
        if (!list.Any(x => string.Equals(x, clean, StringComparison.Ordinal))) list.Add(clean);
    }

    // -------- 周报 --------

    internal static string JoinOrNone(IEnumerable<string> values)
        => values.Any() ? string.Join("；", values) : "（没有）";

    object Digest()
    {
        // Recomputes the whole weekly review on each call. ReviewTodo also calls this to return
        // refreshed data after an action.
        var data = BuildReview();

        return new
        {
            days = 7,
            count = data.Count,
            chars = data.Chars,
            items = data.Items,
            open = data.Open.Select(t => new { id = t.Id, title = t.Title, todo = t.Todo }).ToList(),
            open_items = data.Open.Select(t => new { id = t.Id, title = t.Title, todo = t.Todo, category = t.Category, habit = t.Habit }).ToList(),
            done = data.Done.Select(d => new { id = d.Id, text = d.Text, done_at = d.DoneAt.ToString("o"), how = d.How }).ToList(),
            mood = new { label = data.MoodLabel, note = data.MoodNote },
            summary = data.Summary,
            // 之前生成过的周报，可回看
            past = _repo.ListByOrigin("weekly-review", 12).Select(r => new
            {
                id = r.Id,
                title = r.Title,
                created_at = r.CreatedAt.ToString("o"),
                content = r.Content,
            }).ToList(),
        };
    }

    /// <summary>算出过去一周的回顾数据：记录条数、字数、还挂着的项、做完的项、心情。</summary>
    ReviewData BuildReview()
    {
        // The window is the last 7×24 hours in UTC, with at most 2000 records read.
        var since = DateTime.UtcNow.AddDays(-7);
        // Records are converted to public form before counting. The open list below files each
        // reminder under its first non-blank trimmed tag or a default category. The done list
        // keeps a how-text only for receipts starting with review:, so "review:called back" gives
        // "called back".
        var items = _memory.Repo.Since(since, 2000).Select(ToPublic).ToList();

        // 还挂着的待办：重复提醒的、或已提醒两次以上的算作习惯
        var open = (App.Reminder?.Active(true) ?? Array.Empty<ReminderItem>())
            .Select(x => new OpenTodo(
                x.Item.Id,
                x.Item.Title,
                x.Item.Todo,
                x.Item.Tags.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))?.Trim() ?? "未分类",
                x.Mode == "repeat" || x.RemindedCount >= 2))
            .ToList();

        // 做完的事；回执以 review: 开头时带上做法
        var done = (App.Reminder?.DoneSince(since) ?? Array.Empty<(string, string, DateTime, string)>())
            .Select(d => new DoneTodo(d.Item1, d.Item2, d.Item3, d.Item4 != null && d.Item4.StartsWith("review:", StringComparison.Ordinal) ? d.Item4[7..] : null))
            .ToList();

        // Only content is counted, with null as zero. The mood scan reads titles, summaries and
        // contents joined by spaces.
        var chars = items.Sum(p => (p.Content ?? "").Length);
        var (moodLabel, moodNote) = ComputeMood(string.Join(" ", items.Select(p => $"{p.Title} {p.Summary} {p.Content}")));

        var summary = items.Count == 0
            ? "过去一周还没有收集内容。"
            : $"过去一周记下 {items.Count} 条（约 {chars} 字），完成 {done.Count} 件、还有 {open.Count} 件待办。";

        return new ReviewData(items.Count, chars, items.Cast<object>().ToList(), open, done, moodLabel, moodNote, summary);
    }

    /// <summary>
    /// 用情绪词词典判断这段时间的状态。
    /// 这是本地关键词判断，不调 AI——判断「情绪」这种带主观性的事，做成确定性的词典反而更稳、可解释。
    /// 返回 (标签, 一句说明)；想换词典只改这一处。
    /// </summary>
    static (string Label, string Note) ComputeMood(string text)
    {
        // Blank text gets a fixed label without scanning the lexicon.
        if (string.IsNullOrWhiteSpace(text)) return ("空白", "这一周还没有留下记录。");

        // 词 → 归到哪个大类；同一类的近义词归并，避免「很累」和「太累了」被拆成两个
        var lexicon = new (string Word, string Category)[]
        {
            ("累","疲惫"),("疲惫","疲惫"),("忙","疲惫"),("加班","疲惫"),("失眠","疲惫"),
            ("压力","紧张"),("紧张","紧张"),("焦虑","紧张"),("赶","紧张"),
            ("烦","低落"),("难过","低落"),("沮丧","低落"),("失望","低落"),
            ("开心","愉快"),("高兴","愉快"),("顺利","愉快"),("完成","充实"),
            ("喜欢","愉快"),("期待","愉快"),("不错","愉快")
        };

        // Keyed by category, so synonyms add up. For example, text with 累 twice and 加班 once gives
        // 疲惫 = 3.
        var hits = new Dictionary<string, int>(StringComparer.Ordinal); // 大类 → 命中次数
        foreach (var (word, category) in lexicon)
        {
            int count = CountOccurrences(text, word);
            if (count > 0) hits[category] = hits.GetValueOrDefault(category) + count;
        }

        // With no hits, a neutral label is returned instead of any category.
        if (hits.Count == 0) return ("平稳", "这周内容不多，读起来挺平静的。");

        // The category with the highest count wins. Ties are settled by the dictionary's
        // enumeration order.
        var dominant = hits.OrderByDescending(kv => kv.Value).First();
        // The note depends on the winning count: one wording for 4 or more, another for 2 to 3,
        // and a third for a single hit.
        var note = dominant.Value switch
        {
            >= 4 => $"「{dominant.Key}」出现得最多，看得出来这周状态比较明显。",
            >= 2 => $"这周偏「{dominant.Key}」，留一点空白给自己。",
            _ => $"这周有点「{dominant.Key}」的影子，整体还算稳。",
        };
        return (dominant.Key, note);
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches by jumping past each hit. For example, 累累 in 累累累
    /// counts once, because the search resumes after the first two characters.
    /// </summary>
    static int CountOccurrences(string text, string word)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word)) return 0;
        int count = 0, idx = 0;
        while ((idx = text.IndexOf(word, idx, StringComparison.Ordinal)) >= 0)
        {
            count++;
            idx += word.Length;
        }
        return count;
    }

    /// <summary>
    /// 给周报用的数据：近一周的记录和还没做完/做完的事项。
    /// 心情倾向不调 AI——用关键词统计足够，而且确定、不花钱。
    /// </summary>
    sealed record ReviewData(int Count, int Chars, List<object> Items, List<OpenTodo> Open, List<DoneTodo> Done, string MoodLabel, string MoodNote, string Summary);
    /// <summary>周报里的一条待办。</summary>
    sealed record OpenTodo(string Id, string Title, string Todo, string Category, bool Habit);
    /// <summary>周报里做成的一条事。</summary>
    sealed record DoneTodo(string Id, string Text, DateTime DoneAt, string? How);

    /// <summary>
    /// id is required. A missing or unrecognized action reaches the default branch and gets 400.
    /// </summary>
    HttpResponse ReviewTodo(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        var id = BodyString(body, "id");
        var action = BodyString(body, "action");
        if (string.IsNullOrWhiteSpace(id)) return HttpResponse.Error(400, "缺少 id");

        switch (action)
        {
            case "done":
                App.Reminder?.Complete(id);
                App.LogInfo("周报盘点：待办已标记完成 " + id);
                break;
            case "keep":
                // keep snoozes for 60 × 24 = 1440 minutes, which is one day.
                App.Reminder?.Snooze(new[] { id }, 60 * 24);
                break;
            case "rate":
                // When no rating is given, the literal default 一般 is sent.
                App.Reminder?.Rate(id, BodyString(body, "rating") ?? "一般");
                break;
            default:
                return HttpResponse.Error(400, "未知操作：" + action);
        }
        // The refreshed digest is returned with ok, so the page can redraw without another
        // request.
        return HttpResponse.Json(new { ok = true, digest = Digest() });
    }

    async Task<HttpResponse> ReviewReportAsync()
    {
        // Builds the data, writes the text with AI or the template, then saves. A failed save
        // still answers ok, with a null record_id.
        var data = BuildReview();
        var text = await BuildReportTextAsync(data).ConfigureAwait(false);
        var saved = SaveReport(text);
        return HttpResponse.Json(new
        {
            ok = true,
            text,
            record_id = saved?.Id,
            stats = new { count = data.Count, chars = data.Chars, done = data.Done.Count, open = data.Open.Count, mood = data.MoodLabel },
        });
    }

    /// <summary>
    /// 生成并保存一份周报。
    ///
    /// 周报就是一条普通记录（来源 <c>weekly-review</c>），所以可以被检索命中、被知识页看到，
    /// 而不是一次性的提示文字。按周期起始日去重：同一天起算的周报重复生成会覆盖那一条。
    /// </summary>
    Item? SaveReport(string text)
    {
        // Blank text is not saved and yields null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var now = DateTime.Now;
            var todayStart = now.Date;
            // 最近 7 天：从六天前的零点算起
            var lastWeekStart = todayStart.AddDays(-6);
            // The title and dedupe key use local dates. Generated on the 10th, lastWeekStart is
            // the 4th and SourceId ends in that date as yyyyMMdd. Regenerating the same day
            // replaces that record, while a report on the 11th gets a new key. The summary keeps
            // the first 60 characters plus an ellipsis.
            var item = new Item
            {
                Id = Guid.NewGuid().ToString("N"),
                Title = $"{lastWeekStart:MM月dd日} — {now:MM月dd日} 周报",
                Content = text,
                Summary = text.Length > 60 ? text[..60] + "…" : text,
                Tags = new List<string> { "周报" },
                Status = "ready",
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                Origin = "weekly-review",
                SourceId = $"weekly-report:{lastWeekStart:yyyyMMdd}",
            };
            // UpsertBySource replaces any earlier record with the same SourceId. A sync is then
            // requested with the same 2500 argument used after other writes in this class.
            _repo.UpsertBySource(item);
            App.Sync?.RequestSync(2500);
            App.LogInfo("周报已保存：" + item.Title);
            return item;
        }
        catch (Exception ex)
        {
            App.LogInfo("保存周报失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>有 AI 就让它写出一段通顺的总结，没有就用本地模板兜底——周报不依赖 AI 才能生成。</summary>
    async Task<string> BuildReportTextAsync(ReviewData data)
    {
        var facts =
            $"本周新增记忆 {data.Count} 条，约 {data.Chars} 字。\n" +
            $"已完成：{JoinOrNone(data.Done.Select(d => d.Text))}\n" +
            $"未完成：{JoinOrNone(data.Open.Select(o => o.Todo ?? o.Title))}\n" +
            $"心情判定：{data.MoodLabel}（{data.MoodNote}）";

        // If AI is disabled, throws, or returns 20 characters or fewer, the local template below
        // is used, so a report text is produced in every case.
        if (_memory.Ai.Enabled)
        {
            try
            {
                var prompt =
                    "你在帮用户写「本周回顾」。语气像朋友聊天，不要客套、不要 markdown 语法（不要 # 、不要列表符号）。\n" +
                    "写 200~350 字中文，分成 2~3 段，必须覆盖：做成了什么、还挂着什么、这周心情状态、记录了多少内容。\n" +
                    "可以适度点出没完成的事，但别说教，也别编造数据里没有的事。\n\n" +
                    "数据：\n" + facts;

                // The instructions and the data travel as a single system message, with no user
                // turn.
                var msgs = new[] { new ChatMessage("system", prompt) };
                var text = (await _memory.Ai.ChatAsync(msgs).ConfigureAwait(false) ?? "").Trim();
                if (text.Length > 20) return text;
            }
            catch (Exception ex)
            {
                App.LogInfo("生成周报失败（用本地模板）: " + ex.Message);
            }
        }

        return $"这一周记下 {data.Count} 条内容，大约 {data.Chars} 字。\n\n" +
               $"做成的：{JoinOrNone(data.Done.Select(d => d.Text))}。\n" +
               $"还挂着的：{JoinOrNone(data.Open.Select(o => o.Todo ?? o.Title))}。\n\n" +
               $"心情上，{data.MoodLabel}——{data.MoodNote}";
    }

    // -------- 主动开口（AI 先说话）--------

    private string? _lastProactiveItemId;
    /// <summary>
    /// Starts at MinValue, so the first call is not throttled. It and _lastProactiveItemId are
    /// updated only after a successful reply.
    /// </summary>
    private DateTime _lastProactiveUtc = DateTime.MinValue;

    async Task<HttpResponse> ProactiveAsync()
    {
        // Every skip path returns 200 with an empty messages array, so the page sees "nothing to
        // say" regardless of the reason.
        static HttpResponse None() => HttpResponse.Json(new { messages = Array.Empty<string>() });

        if (!App.Config.ProactiveChat) return None();
        // Allows at most one proactive line per 3 minutes, measured from the last success; failed
        // attempts do not start the wait.
        if (DateTime.UtcNow - _lastProactiveUtc < TimeSpan.FromMinutes(3)) return None();

        // 用户刚发过消息就别插嘴
        try
        {
            // Skips when the newest chat message is under 5 minutes old. If the store cannot be
            // read, the check is ignored and the flow continues.
            var recent = _memory.Sync.ChatRecent(1);
            if (recent.Count > 0 && recent[0].CreatedAtUtc > DateTime.UtcNow.AddMinutes(-5)) return None();
        }
        catch { /* 拿不到就照常 */ }

        if (!_memory.Ai.Enabled) return None();

        // Candidates are the first 12 ready, non-report records with content, taken from 50
        // fetched.
        var pool = _memory.Repo.GetReady(50)
            .Where(x => x.Status == "ready" && x.Origin != "weekly-review" && !string.IsNullOrWhiteSpace(x.Content))
            .Take(12).ToList();
        // With no candidates there is nothing to mention. Otherwise the first record that differs
        // from the last one used is picked. It falls back to the first record when every candidate
        // is the repeated one.
        if (pool.Count == 0) return None();

        // 尽量挑一条新的，别老说同一件
        var pick = pool.FirstOrDefault(x => x.Id != _lastProactiveItemId) ?? pool[0];

        try
        {
            var prompt =
                "你是「拾忆」，一个记性很好的朋友。现在不用等对方开口，你主动说一句。\n" +
                "可以顺着这件事问后来怎么样了，也可以提一句和他有关的小事。\n" +
                "要求：最多两句；口语、自然；不要提「记忆」「记录」「根据」这些词；不要列清单；\n" +
                "**不要编造这条记忆里没有的细节**（人名、地点、过往经历都不能瞎补）；\n" +
                "结尾可以带一个问题，但别像审问。只输出这句话本身。\n\n" +
                "这件事：" + pick.Title + "：" + Shorten(pick.Content, 200);

            // The AI call is cancelled after 20 seconds. The cancellation lands in the catch below
            // and yields no message.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var text = (await _memory.Ai.ChatAsync(new[] { new ChatMessage("system", prompt) }, cancellationToken: cts.Token).ConfigureAwait(false) ?? "").Trim();
            // Replies shorter than 2 characters count as empty and do not reset the throttle.
            if (text.Length < 2) return None();

            _lastProactiveUtc = DateTime.UtcNow;
            _lastProactiveItemId = pick.Id;
            App.LogInfo("AI 主动开口：" + Shorten(text, 40));
            return HttpResponse.Json(new { messages = new[] { text } });
        }
        catch (Exception ex)
        {
            App.LogInfo("主动开口失败: " + ex.Message);
            return None();
        }
    }

    // -------- 后台整理 --------

    private DateTime _lastTidyUtc = DateTime.MinValue;

    /// <summary>每六小时跑一趟。有旧东西且有 AI 时才会真正调模型。</summary>
    public void StartHousekeeping()
    {
        // Starts a fire-and-forget loop that keeps running until a delay throws. Each call starts
        // another independent loop. Passes are 6 hours apart, and TidyAsync checks AutoTidy and
        // its own 6-hour throttle again.
        _ = Task.Run(async () =>
        {
            // 刚启动先歇一会儿，免得抢 AI 资源
            try { await Task.Delay(TimeSpan.FromMinutes(3)).ConfigureAwait(false); } catch { /* ignore */ }
            while (true)
            {
                try
                {
                    // The HttpResponse returned by TidyAsync is discarded here; in the background
                    // only its log lines matter.
                    if (App.Config.AutoTidy)
                        await TidyAsync().ConfigureAwait(false);
                }
                catch (Exception ex) { App.LogInfo("自动整理失败: " + ex.Message); }

                try { await Task.Delay(TimeSpan.FromHours(6)).ConfigureAwait(false); }
                catch (Exception) { break; }
            }
        });
    }

    /// <summary>
    /// 一轮后台整理。
    ///
    /// 重要：这里只删「确实没有待办」的记录，而且一次最多删 3 条。
    /// 真正的知识应该留着。
    /// </summary>
    async Task<HttpResponse> TidyAsync()
    {
        // Stops with a reason code instead of throwing. The checks run in order: disabled,
        // throttled, nothing to do, then no AI.
        if (!App.Config.AutoTidy) return HttpResponse.Json(new { ran = false, reason = "disabled" });
        // The throttle counts from the last run that completed. Runs that stop early do not update
        // it, so the next pass can try again.
        if (DateTime.UtcNow - _lastTidyUtc < TimeSpan.FromHours(6))
            return HttpResponse.Json(new { ran = false, reason = "throttled" });

        var now = DateTime.UtcNow;
        var candidates = _repo.GetReady(2000)
            .Where(x => x.Status == "ready" && x.CreatedAt < now.AddDays(-30) && string.IsNullOrWhiteSpace(x.Todo) && x.Origin != "weekly-review")
            .Take(20).ToList();

        int chatCount = 0;
        _sync.ScopeUserId = AuthService.CurrentUserId;
        try { chatCount = _sync.CountChat(); } catch { /* ignore */ }

        // Continues when there is at least one candidate or 50 or more chat messages. For example,
        // 0 candidates and 49 messages stops here.
        if (candidates.Count == 0 && chatCount < 50)
            return HttpResponse.Json(new { ran = false, reason = "nothing" });
        if (!_memory.Ai.Enabled)
            return HttpResponse.Json(new { ran = false, reason = "no-ai" });

        // Each line gives the AI the id to echo back, a 30-character title, the local date, and a
        // 60-character summary; the content is used when the summary is null.
        var lines = candidates.Select(x => $"- id={x.Id} | {Shorten(x.Title, 30)} | 记于 {x.CreatedAt.ToLocalTime():yyyy-MM-dd} | {Shorten(x.Summary ?? x.Content, 60)}").ToList();

        var prompt =
            "你是「拾遗」的记忆管家。下面是很久以前（30 天以上）记下的内容，请判断两件事：\n" +
            "1) chat_keep_days：聊天记录保留多少天合适（7~90 的整数）。用户聊得多就多留，几乎不聊就少留。\n" +
            "2) 每条记忆还有没有保留价值：keep=true 留，false 删。\n" +
            "   留：有长期参考价值、和人物/工作/情感有关、以后可能被反复提到。\n" +
            "   删：一次性琐事、已经过期的信息、重复内容、随手记的短句。\n" +
            "   拿不准一律 keep——宁可留着，也不要删错。\n" +
            "只返回 JSON，不要解释：{\"chat_keep_days\":整数,\"items\":[{\"id\":\"原样返回\",\"keep\":true 或 false,\"reason\":\"不超过10字\"}]}\n\n" +
            $"现在聊天记录共 {chatCount} 条。\n" + string.Join("\n", lines);

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var raw = await _memory.Ai.ChatAsync(new[] { new ChatMessage("system", prompt) }, jsonMode: true, cancellationToken: cts.Token).ConfigureAwait(false) ?? "";
            // Takes the text from the first { to the last }, so prose around the JSON is ignored.
            // Output without braces gives bad-ai-output.
            var match = Regex.Match(raw, @"\{[\s\S]*\}");
            if (!match.Success) return HttpResponse.Json(new { ran = false, reason = "bad-ai-output" });

            using var doc = JsonDocument.Parse(match.Value);
            var root = doc.RootElement;

            // Defaults to 30 when chat_keep_days is missing or not an integer. Otherwise it is
            // clamped to 7..90, so 120 becomes 90 and 3 becomes 7.
            int keepDays = 30;
            if (root.TryGetProperty("chat_keep_days", out var kd) && kd.ValueKind == JsonValueKind.Number && kd.TryGetInt32(out var kdv))
                keepDays = Math.Clamp(kdv, 7, 90);

            var dropIds = new List<string>();
            if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object) continue;
                    // Only an explicit JSON false marks a record for deletion. A missing key,
                    // true, or the string "false" all keep it.
                    if (it.TryGetProperty("keep", out var k) && k.ValueKind == JsonValueKind.False
                        && it.TryGetProperty("id", out var id) && id.GetString() is { Length: > 0 } s)
                        dropIds.Add(s);
                }
            }

            int deleted = 0;
            // Only the first three returned ids are considered. An id not in this run's candidate
            // list is skipped but still uses one of the three slots, so only records shown to the
            // AI can be deleted.
            foreach (var id in dropIds.Take(3))   // 一次最多删 3 条，宁少勿错
            {
                var item = candidates.FirstOrDefault(x => x.Id == id);
                if (item == null) continue;
                try { _memory.Delete(item); deleted++; }
                catch (Exception ex) { App.LogInfo("自动整理删除失败 " + item.Title + ": " + ex.Message); }
            }

            int trimmed = 0;
            _sync.ScopeUserId = AuthService.CurrentUserId;
            // TrimChat gets the chosen number of days and a 100 argument. A failure is logged, and
            // trimmed stays at 0.
            try { trimmed = _sync.TrimChat(keepDays, 100); } catch (Exception ex) { App.LogInfo("聊天清理失败: " + ex.Message); }

            // The time recorded is when this run started, so the next run is allowed 6 hours after
            // that start.
            _lastTidyUtc = now;
            App.LogInfo($"自动整理：保留聊天 {keepDays} 天（清掉 {trimmed} 条），删除 {deleted} 条旧记忆" +
                        (dropIds.Count > 0 ? $"（AI 判了 {dropIds.Count} 条，最多删 3 条）" : ""));
            return HttpResponse.Json(new
            {
                ran = true,
                chat_keep_days = keepDays,
                chat_trimmed = trimmed,
                memories_deleted = deleted,
                candidates = candidates.Count,
            });
        }
        catch (Exception ex)
        {
            App.LogInfo("自动整理失败: " + ex.Message);
            return HttpResponse.Json(new { ran = false, reason = "error", error = ex.Message });
        }
    }

    /// <summary>
    /// Newlines become spaces before trimming, and null counts as empty. For example, max 5 on
    /// "abcdefg" gives "abcde…".
    /// </summary>
    private static string Shorten(string text, int max)
    {
        var t = (text ?? "").Replace("\n", " ").Trim();
        return t.Length <= max ? t : t[..max] + "…";
    }

    /// <summary>
    /// 打开知识页/提醒页时显示的一句问候。
    ///
    /// 选取规则（先到先得）：
    /// <list type="number">
    ///   <item>待办描述值得开口的第一条——用户没做完的东西最需要被想起</item>
    ///   <item>标题值得开口的第一条——回忆一件记下过的事</item>
    /// </list>
    /// 两条都没有才说「今天想留下些什么？」，绝不空着。
    ///
    /// 只从<b>本机索引</b>取（<see cref="ItemRepository.GetReady"/>）。
    /// </summary>
    object Greeting()
    {
        // Collapses whitespace and strips surrounding pipes, spaces and ideographic spaces. The
        // result is cut to 24 characters with no ellipsis.
        static string Quote(string s)
        {
            var oneLine = Regex.Replace(s, @"\s+", " ").Trim().Trim('|', ' ', '\u3000');
            return oneLine.Length <= 24 ? oneLine : oneLine[..24];
        }

        var ready = _repo.GetReady(200);

        var pending = ready.FirstOrDefault(x => WorthGreeting(x.Todo));
        if (pending != null)
            return new { greeting = "你说过「" + Quote(pending.Todo!) + "」，后来怎么样了？", record_id = pending.Id };

        var td = ready.FirstOrDefault(x => WorthGreeting(x.Title));
        if (td != null)
        {
            // Counts whole UTC days since creation. Under 24 hours reads as today, 24 to 47 hours
            // as yesterday, and 72 hours as 3 days ago.
            var days = (int)(DateTime.UtcNow - td.CreatedAt).TotalDays;
            var whenText = days <= 0 ? "今天" : days == 1 ? "昨天" : $"{days} 天前";
            return new { greeting = $"{whenText}你记下「" + Quote(td.Title) + "」，后来呢？", record_id = td.Id };
        }

        return new { greeting = "今天想留下些什么？", record_id = (string?)null };
    }

    /// <summary>
    /// 值不值得拿来开口。
    ///
    /// 空白的不要；由多个竖线片段堆成的（含 2 个或更多 <c>|</c>）也不要。
    /// </summary>
    internal static bool WorthGreeting(string? s)
    {
        // Surrounding pipes are stripped before counting. "a|b" has one pipe and passes, "a|b|c"
        // fails, and "|a|b|" becomes "a|b" and passes.
        if (string.IsNullOrWhiteSpace(s)) return false;
        var trimmed = Regex.Replace(s, @"\s+", " ").Trim().Trim('|', ' ', '\u3000');
        return trimmed.Count(c => c == '|') < 2;
    }

    object Export()
    {
        // Exports every record the scoped repository returns, in public form with UTC timestamps.
        var items = _repo.All().Select(ToPublic).ToList();
        return new
        {
            exported_at = DateTime.UtcNow.ToString("o"),
            count = items.Count,
            items,
        };
    }

    async Task<HttpResponse> MergeAsync(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        if (body is not { } doc)
            return HttpResponse.Error(400, "请求体不是合法 JSON");

        if (!doc.TryGetProperty("ids", out var idsRaw) || idsRaw.ValueKind != JsonValueKind.Array)
            return HttpResponse.Error(400, "请提供 ids");

        // Blank ids are dropped before counting. Duplicates are kept, so [a, a] counts as two.
        var ids = idsRaw.EnumerateArray()
            .Select(x => x.GetString())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .ToList();

        // Accepts 2 to 5 ids inclusive. A null result from MergeAsync becomes 400.
        if (ids.Count < 2 || ids.Count > 5)
            return HttpResponse.Error(400, "请选择 2~5 条碎片");

        var item = await _memory.MergeAsync(ids);
        if (item == null)
            return HttpResponse.Error(400, "没找到可合并的碎片");
        return HttpResponse.Json(ToPublic(item));
    }

    /// <summary>
    /// 留言像不像一件待办事项——给 AI 判断加个保险。
    ///
    /// 这里是保险，不是判断：它故意只看几个常见的词，只在模型没记下时决定要不要再问一遍。
    /// 长度过滤防止把一整段闲聊也吃进去。
    /// </summary>
    static bool LooksLikeTask(string text)
    {
        // Text shorter than 4 or longer than 300 characters after trimming never qualifies.
        var clean = (text ?? "").Trim();
        if (clean.Length < 4 || clean.Length > 300) return false;

        // 时间/安排类词几乎等于「这是日程信息」——宁可多记一条，也别漏掉约定
        string[] taskCues =
        {
            "要", "得", "必须", "记得", "提醒", "别忘",
            "约", "安排", "明天", "后天", "下周", "周末",
            "上午", "下午", "晚上", "点", "号", "之前", "截止",
        };
        // Matches any cue as a plain substring, so a single cue character anywhere in the text is
        // enough.
        return taskCues.Any(cue => clean.Contains(cue));
    }

    /// <summary>主链没记时的补救：用更严的 prompt 再问一次。</summary>
    async Task FallbackCaptureAsync(string question)
    {
        try
        {
            // Runs as a background task that nothing awaits. Every failure is logged and not
            // rethrown.
            var prompt =
                "判断用户这句话里有没有「需要记住的事」（计划、待办、约定、时间安排）。\n" +
                "只返回 JSON，不要解释：{\"remember\":true 或 false, \"content\":\"一句话概括，保留时间地点人物\"}\n" +
                "纯闲聊、提问、回忆、抱怨情绪 → remember=false。\n\n" +
                "用户说：" + question;

            // No cancellation token is passed here, unlike the proactive and tidy calls.
            var raw = await _memory.Ai.ChatAsync(new[] { new ChatMessage("system", prompt) }, jsonMode: true).ConfigureAwait(false);
            var match = Regex.Match(raw ?? "", @"\{[\s\S]*\}");
            if (!match.Success) return;

            using var doc = JsonDocument.Parse(match.Value);
            var root = doc.RootElement;
            // Only JSON true for remember counts. A non-empty content string is then ingested as a
            // text record without a file.
            if (!root.TryGetProperty("remember", out var rem) || rem.ValueKind != JsonValueKind.True) return;
            if (!root.TryGetProperty("content", out var c)) return;
            var content = (c.GetString() ?? "").Trim();
            if (content.Length == 0) return;

            _memory.Ingest(content, null, out _);
            App.LogInfo("从对话里补记一条：" + content);
        }
        catch (Exception ex)
        {
            App.LogInfo("补记判断失败: " + ex.Message);
        }
    }

    // -------- 聊天 --------

    /// <summary>
    /// 用秘书的口吻聊天。
    ///
    /// 回答和「把这段话记下来」在<b>同一次模型调用</b>里完成（见 <see cref="SearchService.ChatAsync"/>）。
    /// 模型没带出要记的内容、而用户的话又像待办时，再用 <see cref="FallbackCaptureAsync"/> 补问一次。
    /// </summary>
    async Task<HttpResponse> ChatAsync(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        if (body is not { } doc)
            return HttpResponse.Error(400, "请求体不是合法 JSON");

        if (!doc.TryGetProperty("messages", out var messagesRaw) || messagesRaw.ValueKind != JsonValueKind.Array)
            return HttpResponse.Error(400, "请提供 messages");

        var history = new List<ChatMessage>();
        // Non-object entries, roles other than user and assistant, and empty contents are skipped.
        // Only user and assistant turns reach the model.
        foreach (var m in messagesRaw.EnumerateArray())
        {
            if (m.ValueKind != JsonValueKind.Object) continue;
            var role = m.TryGetProperty("role", out var r) ? r.GetString() ?? "" : "";
            var content = m.TryGetProperty("content", out var ct) ? ct.GetString() ?? "" : "";
            if (role is "user" or "assistant" && content.Length > 0)
                history.Add(new ChatMessage(role, content));
        }

        if (history.Count == 0)
            return HttpResponse.Error(400, "没有可聊的内容");

        var result = await _search.ChatAsync(history);

        var answer = result.Answer;

        // 模型在回答里带上「记下：…」时，把这一条记下并从回答里去掉
        var fromModel = Regex.Match(answer, @"记下\s*[:：]\s*([^\n]+)");
        if (fromModel.Success)
        {
            var content = fromModel.Groups[1].Value.Trim().TrimEnd('。', '.', '；', ';', '，', ',');
            // The matched segment is cut out by index, so only the first marker is removed; any
            // later marker stays in the answer.
            answer = (answer[..fromModel.Index] + answer[(fromModel.Index + fromModel.Length)..]).Trim();
            if (content.Length > 0)
            {
                _memory.Ingest(content, null, out _);
                App.LogInfo("从对话里记下一条：" + content);
            }
        }

        // 模型漏了时再问一遍更严格的 prompt，尽量别漏
        if (!fromModel.Success)
        {
            var lastUser = history.LastOrDefault(m => m.Role == "user")?.Content ?? "";
            if (LooksLikeTask(lastUser))
                _ = Task.Run(() => FallbackCaptureAsync(lastUser));
        }

        // 把这一轮（用户话 + 回答）落进同步库，供跨设备翻出来
        try
        {
            var store = _memory.Sync;
            // The store is scoped to the current account before writing. A storage failure is only
            // logged, and the reply still goes out.
            store.ScopeUserId = AuthService.CurrentUserId;
            var lastUser = history.LastOrDefault(m => m.Role == "user");
            // 用户话按内容去重，回答绑上它的提问
            if (lastUser != null) SaveChatMessage(store, lastUser.Content, "user");
            // The answer is stored after the marker is removed, bound to the last user message.
            // When no user turn exists, the question part of its identity is empty.
            SaveChatMessage(store, answer, "assistant", lastUser?.Content);
        }
        catch (Exception ex) { App.LogInfo("聊天记录落库失败: " + ex.Message); }
        // A sync is requested even when storing the chat failed.
        App.Sync?.RequestSync(2500);

        return HttpResponse.Json(new
        {
            answer,
            sources = result.Sources.Select(ToPublic).ToList(),
            references = ReferencesOf(result),
            confident = result.Confident,
        });
    }

    /// <param name="question">这条回答对应的提问；用户话传 null。</param>
    private static void SaveChatMessage(SyncStore store, string content, string role, string? question = null)
    {
        // Blank content is not stored.
        if (string.IsNullOrWhiteSpace(content)) return;
        // 身份按内容算：用户话只看自己说了什么，跨次去重；助手话把提问绑进去，
        // 晚出现的覆盖早出现的。
        var identity = role == "user" ? "user|" + content.Trim()
                                      : "assistant|" + question?.Trim() + "|" + content.Trim();
        // The id is the first 32 lowercase hex characters of a SHA-256 over the identity. The same
        // user text always maps to the same id, so repeating a message yields one row. An answer's
        // id changes if either its question or its text changes.
        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity)))
            .Substring(0, 32).ToLowerInvariant();
        store.AppendChat(id, role, content, Db.UtcNowFloored());
    }

    HttpResponse ChatHistory()
    {
        // 按当前登录账号取
        _sync.ScopeUserId = AuthService.CurrentUserId;
        // Takes up to 500 recent rows and sorts them oldest first for display.
        var rows = _sync.ChatRecent(500).OrderBy(r => r.CreatedAtUtc)
            .Select(r => new { role = r.Role, content = r.Content, created_at = r.CreatedAtRaw }).ToList();
        return HttpResponse.Json(new { messages = rows, count = rows.Count });
    }

    HttpResponse ChatClear()
    {
        _sync.ScopeUserId = AuthService.CurrentUserId;
        int removed = _sync.ClearChat();
        App.LogInfo($"清空聊天记录 {removed} 条");
        return HttpResponse.Json(new { ok = true, removed });
    }

    async Task<HttpResponse> AiPingAsync()
    {
        // The check's result, elapsed time and detail are logged and returned unchanged.
        var (ok, ms, detail) = await _memory.Ai.PingAsync();
        App.LogInfo($"AI 自检：{(ok ? $"可用 {ms}ms" : $"不可用 {ms}ms - {detail}")}");
        return HttpResponse.Json(new { ok, elapsed_ms = ms, detail });
    }

    object Settings()
    {
        var cfg = App.Config;
        var s = App.Island;
        return new
        {
            reminder_enabled = cfg.ReminderEnabled,
            reminder_model = "ai",
            reminder_count = App.Memory.Repo.OpenTodos().Count,
            reminder_last = App.Reminder?.LastFiredUtc?.ToString("o"),
            sync_enabled = cfg.SyncEnabled,
            sync_interval_minutes = cfg.SyncIntervalMinutes,
            proactive_chat = cfg.ProactiveChat,
            auto_tidy = cfg.AutoTidy,
            ai_use_proxy = cfg.AiUseProxy,
            ai_proxy_base_url = cfg.NormalizedAiProxyBaseUrl,
            island_enabled = cfg.IslandEnabled,
            island_auto_start = cfg.IslandAutoStart,
            island_status = s?.Status ?? "未初始化",
            island_executable = s?.FindExecutable() ?? cfg.IslandPath,
            island_error = s?.LastError,
        };
    }

    async Task<HttpResponse> SaveSettings(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        if (body is not { } doc)
            return HttpResponse.Error(400, "请求体不是合法 JSON");

        var cfg = App.Config;

        // Each setting changes only when its key is present. A present value of an unusable kind,
        // such as an array, keeps the current value through the fallback.
        if (doc.TryGetProperty("reminder_enabled", out _))
            cfg.ReminderEnabled = BodyBool(body, "reminder_enabled", cfg.ReminderEnabled);
        // The interval is clamped to 1..1440 minutes, so 0 becomes 1 and 5000 becomes 1440.
        if (doc.TryGetProperty("sync_interval_minutes", out _))
            cfg.SyncIntervalMinutes = Math.Clamp(BodyInt(body, "sync_interval_minutes", cfg.SyncIntervalMinutes), 1, 1440);
        if (doc.TryGetProperty("proactive_chat", out _))
            cfg.ProactiveChat = BodyBool(body, "proactive_chat", cfg.ProactiveChat);
        if (doc.TryGetProperty("auto_tidy", out _))
            cfg.AutoTidy = BodyBool(body, "auto_tidy", cfg.AutoTidy);
        if (doc.TryGetProperty("ai_use_proxy", out _))
            cfg.AiUseProxy = BodyBool(body, "ai_use_proxy", cfg.AiUseProxy);
        // A present null or non-string value stores an empty string.
        if (doc.TryGetProperty("ai_proxy_base_url", out _))
            cfg.AiProxyBaseUrl = BodyString(body, "ai_proxy_base_url")?.Trim() ?? string.Empty;
        if (doc.TryGetProperty("island_enabled", out _))
            cfg.IslandEnabled = BodyBool(body, "island_enabled", cfg.IslandEnabled);
        if (doc.TryGetProperty("island_auto_start", out _))
            cfg.IslandAutoStart = BodyBool(body, "island_auto_start", cfg.IslandAutoStart);
        if (doc.TryGetProperty("island_path", out _))
            cfg.IslandPath = BodyString(body, "island_path")?.Trim() ?? string.Empty;

        try
        {
            // Saving runs before any live service is reconfigured. A save failure returns 500
            // before any of them is touched.
            cfg.Save(App.DataDir);
        }
        catch (Exception ex)
        {
            App.LogInfo("保存设置失败: " + ex.Message);
            return HttpResponse.Error(500, "保存配置失败：" + ex.Message);
        }

        // 提醒：立刻生效，不必重启
        App.Reminder?.Configure(cfg.ReminderEnabled, cfg.ReminderIntervalMinutes);

        // 同步：间隔改了立刻生效，下次循环按新间隔等
        if (App.Sync is { } sync)
            sync.IntervalMinutes = cfg.SyncIntervalMinutes;

        // 灵动岛：开关变了就立刻启动或停止（不必等下次开机）
        if (App.Island is { } island)
            await island.ApplyAsync();

        App.LogInfo("设置已更新：提醒" + (cfg.ReminderEnabled ? "开启" : "关闭") + "，AI 自主提问" + (cfg.ProactiveChat ? "开启" : "关闭"));
        return HttpResponse.Json(new { ok = true, settings = Settings() });
    }

    async Task<HttpResponse> IslandStatusAsync()
    {
        var svc = App.Island;
        // running is false when the service is absent, without any await.
        var running = svc != null && await svc.IsRunningAsync();
        return HttpResponse.Json(new
        {
            enabled = App.Config.IslandEnabled,
            auto_start = App.Config.IslandAutoStart,
            running,
            status = svc?.Status ?? "未初始化",
            executable = svc?.FindExecutable() ?? App.Config.IslandPath,
            last_error = svc?.LastError,
        });
    }

    async Task<HttpResponse> IslandControlAsync(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        var action = BodyString(body, "action")?.Trim().ToLowerInvariant();
        var svc = App.Island;
        if (svc == null) return HttpResponse.Error(503, "灵动岛未初始化");

        // stop and apply report true once they complete; start, test and open pass through the
        // service's own result.
        var handled = action switch
        {
            "start" => await svc.StartAsync(),
            "stop" => await StopIslandAsync(svc),
            "test" => await svc.TestAsync(),
            "open" => await svc.OpenPanelAsync(),
            "apply" => await ApplyIslandAsync(svc),
            _ => false,
        };
        // An unknown or missing action maps to false above and then gets 400 here.
        var known = action is "start" or "stop" or "test" or "open" or "apply";
        if (!known) return HttpResponse.Error(400, "未知的灵动岛操作");
        return HttpResponse.Json(new { ok = handled, status = svc.Status, last_error = svc.LastError, executable = svc.FindExecutable() });
    }

    private static async Task<bool> StopIslandAsync(Torveto.Services.Island.IslandService svc)
    {
        await svc.StopAsync();
        return true;
    }

    private static async Task<bool> ApplyIslandAsync(Torveto.Services.Island.IslandService svc)
    {
        await svc.ApplyAsync();
        return true;
    }

    object Reminders()
    {
        var svc = App.Reminder;
        if (svc == null)
            return new { enabled = false, total = 0, groups = Array.Empty<object>() };

        // Groups come from Collect(true), and total is the sum of item counts across all groups.
        var groups = svc.Collect(true);
        return new
        {
            enabled = svc.Enabled,
            model = "ai",
            last_fired_at = svc.LastFiredUtc?.ToString("o"),
            total = groups.Sum(g => g.Items.Count),
            groups = groups.Select(g => new
            {
                category = g.Category,
                items = g.Items.Select(x => new
                {
                    id = x.Item.Id, title = x.Item.Title, todo = x.Item.Todo, event_date = x.Item.EventDate,
                    next_at = x.NextAt?.ToString("o"), mode = x.Mode,
                    reminded_count = x.RemindedCount, last_decision = x.LastDecision,
                }).ToList(),
            }).ToList(),
        };
    }

    HttpResponse ReminderDone(HttpRequest request)
    {
        var body = ParseJsonBody(request);
        var id = BodyString(body, "id");
        if (string.IsNullOrWhiteSpace(id))
            return HttpResponse.Error(400, "缺少 id");
        // Without a reminder service the call is skipped, but the response still carries the
        // reminder data.
        App.Reminder?.Complete(id);
        return HttpResponse.Json(new { ok = true, data = Reminders() });
    }

    /// <summary>暂时搁置一条或一组——「下次还要」或「明天再说」。</summary>
    HttpResponse ReminderSnooze(HttpRequest request)
    {
        var body = ParseJsonBody(request);

        // 两种调用：单条 {id, minutes}，或一组 {ids: [...], minutes}
        var ids = new List<string>();
        if (body is { } b)
        {
            // An ids array takes precedence. A single id is used only when the array is missing or
            // yields no non-empty strings.
            if (b.TryGetProperty("ids", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    if (e.GetString() is { Length: > 0 } s) ids.Add(s);
        }
        if (ids.Count == 0 && BodyString(body, "id") is { Length: > 0 } one) ids.Add(one);

        if (ids.Count == 0)
            return HttpResponse.Error(400, "缺少 ids");

        // 默认推迟 30 分钟——足够早，用户还记得刚才在做什么
        int minutes = 30;
        // minutes must be a positive JSON integer. 0, negatives and strings keep the 30-minute
        // default.
        if (body is { } d && d.TryGetProperty("minutes", out var m) && m.TryGetInt32(out var mm) && mm > 0)
            minutes = mm;

        App.Reminder?.Snooze(ids, minutes);
        return HttpResponse.Json(new { ok = true, count = ids.Count, minutes });
    }

    async Task<HttpResponse> ReminderTickAsync()
    {
        var svc = App.Reminder;
        if (svc == null)
            return HttpResponse.Error(400, "提醒未初始化");
        // Runs one reminder pass right away and returns the refreshed list.
        await svc.TickNowAsync();
        return HttpResponse.Json(new { ok = true, data = Reminders() });
    }

    HttpResponse ReminderFire()
    {
        var svc = App.Reminder;
        if (svc == null)
            return HttpResponse.Error(400, "提醒未初始化");
        var groups = svc.Collect(true);
        if (groups.Count == 0)
            return HttpResponse.Error(400, "现在没有待办");
        try
        {
            // The window is shown synchronously on the UI thread through the WPF dispatcher. With
            // no current application nothing is shown, but the reply still reports ok.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => Torveto.Views.ReminderWindow.Present(svc, groups));
        }
        catch (Exception ex)
        {
            App.LogInfo("手动触发提醒失败: " + ex.Message);
            return HttpResponse.Error(500, ex.Message);
        }
        return HttpResponse.Json(new { ok = true, count = groups.Sum(g => g.Items.Count) });
    }

    async Task<HttpResponse> SyncNowAsync()
    {
        var svc = Sync;
        if (svc == null)
            return HttpResponse.Error(400, "同步未初始化");
        if (!svc.Enabled)
            return HttpResponse.Error(400, "当前账号不支持同步：需要登录云端账号");
        // When the run does not settle, the reply is 502 with the service's last error or a fixed
        // message.
        var settled = await svc.SyncOnceAsync();
        return settled
            ? HttpResponse.Json(new { ok = true, status = svc.Snapshot() })
            : HttpResponse.Error(502, svc.LastError ?? "同步失败");
    }

    // -------- 收录 --------

    HttpResponse Ingest(HttpRequest request)
    {
        // Only multipart bodies are accepted here, so a JSON post fails to parse and gets 400.
        if (!TryParseMultipart(request, out var fields, out var file))
            return HttpResponse.Error(400, "请求格式不对，请用表单提交");

        var content = fields.GetValueOrDefault("content") ?? string.Empty;
        // Either text or a file is required; whitespace-only text without a file is refused.
        if (content.Trim().Length == 0 && file is null)
            return HttpResponse.Error(400, "请填写文字或选择图片");

        string? tempPath = null;
        try
        {
            if (file is { } f)
            {
                // GetFileName drops any directory part of the client-sent name. The GUID keeps
                // temp names distinct between uploads.
                var name = Path.GetFileName(f.name);
                if (string.IsNullOrWhiteSpace(name)) name = "image";
                tempPath = Path.Combine(Path.GetTempPath(), $"torveto-up-{Guid.NewGuid():N}-{name}");
                File.WriteAllBytes(tempPath, f.data);
            }

            // Ingest receives the temp path, and the finally block deletes that file as soon as
            // this method returns.
            var item = _memory.Ingest(content, tempPath, out var error);
            if (item == null)
            {
                // The status is chosen from the error text: text containing 12 MB gives 413, text
                // containing 图片 gives 415, and anything else gives 400.
                var status = error != null && error.Contains("12 MB") ? 413
                           : error != null && error.Contains("图片") ? 415
                           : 400;
                return HttpResponse.Error(status, error ?? "收下失败");
            }

            // 通知灵动岛：新记下了一条
            _ = App.Island?.NotifyRecordSavedAsync(item.Title, item.Id);

            // 识图是慢活。这里立刻返回，网页靠轮询看状态。
            return HttpResponse.Json(new { id = item.Id, status = item.Status, message = "已收到，正在整理" }, 202);
        }
        finally
        {
            // The temp copy is removed on every exit, including errors. Only IOException is
            // swallowed.
            if (tempPath != null)
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (IOException)
                {
                    /* 上传临时文件清理失败时静默忽略 */
                }
            }
        }
    }

    // -------- 单条 --------

    async Task<HttpResponse> ItemRouteAsync(HttpRequest request, string path)
    {
        // Suffix routes are checked before the plain id lookup. /api/items/abc/file serves the
        // attachment of record abc, while /api/items/abc reads, edits or deletes it depending on
        // the method.
        var rest = path.StartsWith("/api/records/", StringComparison.Ordinal)
            ? path["/api/records/".Length..]
            : path["/api/items/".Length..];

        // /api/items/<id>/context —— 记录详情页用的「关联上下文」接口
        if (rest.EndsWith("/context", StringComparison.Ordinal))
            return RecordContext(rest[..^"/context".Length]);

        // /api/items/<id>/relations —— 给这条记录加一条关系
        if (rest.EndsWith("/relations", StringComparison.Ordinal))
        {
            // Adding a relation requires POST; other methods get 405.
            if (request.Method != "POST") return HttpResponse.Error(405, "不支持这个方法");
            return AddRelation(rest[..^"/relations".Length], request);
        }

        // /api/items/<id>/file 要直接返回文件内容，提前处理避开 JSON
        if (rest.EndsWith("/file", StringComparison.Ordinal))
        {
            var id = rest[..^"/file".Length];
            return ServeAttachment(id);
        }

        // The lookup goes through the account-scoped repository, so an id belonging to another
        // account gives 404.
        var item = _repo.Get(rest);
        if (item == null)
            return HttpResponse.Error(404, "找不到这条碎片");

        switch (request.Method)
        {
            case "GET":
                return HttpResponse.Json(ToPublic(item));
            case "PATCH":
                return Patch(item, request);
            case "DELETE":
                // Deletion goes through MemoryService rather than the repository directly.
                _memory.Delete(item);
                return HttpResponse.Json(new { ok = true });
            default:
                return HttpResponse.Error(405, "不支持这个方法");
        }
    }

    // -------- 关系 --------

    /// <summary>
    /// 详情页「关联上下文」区一次要的所有材料：
    /// 这条记录 + 前后各 3 条 + 经关系边直接关联的记录。
    ///
    /// 全部只对<b>当前账号</b>有效（见 <see cref="ItemRepository"/>/<see cref="RelationRepository"/> 的
    /// ScopeUserId 说明），不会串到别人的数据。
    /// </summary>
    HttpResponse RecordContext(string id)
    {
        var record = _repo.Get(id);
        if (record is null) return HttpResponse.Error(404, "找不到这条碎片");

        // 上下文只看「同一个账号」的记录；ItemRepository.ListAround 内部读的是它自己的 ScopeUserId。
        var (before, after) = _repo.ListAround(record.CreatedAt, before: 3, after: 3);

        // 关系边只取这条记录参与的；取出来再对端解析成完整记录，一次批量取完。
        var edges = Relations.ListFor(id);
        // The other end of each edge is collected once and fetched in one batch. Edges whose other
        // record is not returned, because it is missing or belongs to another account, are left
        // out of the reply.
        var otherIds = edges
            .Select(r => r.FromRecordId == id ? r.ToRecordId : r.FromRecordId)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // GetByIds 同样按账号过滤
        var others = _repo.GetByIds(otherIds).ToDictionary(x => x.Id, StringComparer.Ordinal);

        var relations = new List<object>();
        foreach (var e in edges)
        {
            var otherId = e.FromRecordId == id ? e.ToRecordId : e.FromRecordId;
            if (others.TryGetValue(otherId, out var other))
            {
                relations.Add(new
                {
                    relation_id = e.RelationId,
                    relation_type = e.RelationType,
                    project_id = e.ProjectId,
                    event_id = e.EventId,
                    // 这条边是「从 A 指向 B」，from_record_id != id 时说明外部指向本记录（入边）
                    direction = e.FromRecordId == id ? "out" : "in",
                    record = ToPublic(other),
                });
            }
        }

        return HttpResponse.Json(new
        {
            record = ToPublic(record),
            relations,
            before = before.Select(ToPublic).ToList(),
            after = after.Select(ToPublic).ToList(),
        });
    }

    HttpResponse AddRelation(string id, HttpRequest request)
    {
        // The source record must exist for this account before the body is read.
        if (_repo.Get(id) is null) return HttpResponse.Error(404, "找不到这条碎片");
        var body = ParseJsonBody(request);
        if (body is not { } doc) return HttpResponse.Error(400, "请求体不是合法 JSON");

        var toId = doc.TryGetProperty("to_record_id", out var t) ? t.GetString() : null;
        var type = doc.TryGetProperty("relation_type", out var ty) ? ty.GetString() : null;
        var projectId = doc.TryGetProperty("project_id", out var p) ? p.GetString() : null;
        var eventId = doc.TryGetProperty("event_id", out var e) ? e.GetString() : null;

        // Project and event names pass through SafeDisplay. Blank values pass, while anything over
        // 80 characters or containing control characters, quotes, &, < or > is refused.
        if (!SafeDisplay(projectId) || !SafeDisplay(eventId))
            return HttpResponse.Error(400, "项目/事件名称不安全或过长");

        // from 永远是 URL 里的记录
        if (string.IsNullOrWhiteSpace(toId) || !RelationTypes.IsValid(type))
            return HttpResponse.Error(400, "需要 to_record_id 和合法的 relation_type");

        // The from side is always the URL id. Add returns null when it rejects the pair, which
        // becomes 400.
        var relation = Relations.Add(id, toId, type!, projectId, eventId);
        if (relation is null) return HttpResponse.Error(400, "关联失败：记录不存在/不属于当前账号/类型不合法");

        App.Sync?.RequestSync(2500);
        // The reply embeds the target record, or null when it cannot be re-read.
        var other = _repo.Get(relation.ToRecordId);
        return HttpResponse.Json(new
        {
            relation_id = relation.RelationId,
            relation_type = relation.RelationType,
            project_id = relation.ProjectId,
            event_id = relation.EventId,
            record = other == null ? null : ToPublic(other),
        });
    }

    HttpResponse RelationRoute(HttpRequest request, string path)
    {
        // Only DELETE is accepted. The rest of the path is the relation id, and a false result
        // from Delete gives 404.
        if (request.Method != "DELETE") return HttpResponse.Error(405, "不支持这个方法");
        var relationId = path["/api/relations/".Length..];
        var ok = Relations.Delete(relationId);
        if (!ok) return HttpResponse.Error(404, "找不到这条关系");

        App.Sync?.RequestSync(2500);
        return HttpResponse.Json(new { ok = true });
    }

    /// <summary>
    /// Only fields present in the body are changed, and nothing is saved unless at least one was.
    /// </summary>
    HttpResponse Patch(Item item, HttpRequest request)
    {
        var body = ParseJsonBody(request);
        if (body is not { } doc)
            return HttpResponse.Error(400, "请求体不是合法 JSON");

        bool changed = false;

        // The title must not be blank and is cut to 120 characters.
        if (doc.TryGetProperty("title", out var t))
        {
            var title = t.GetString()?.Trim() ?? string.Empty;
            if (title.Length == 0)
                return HttpResponse.Error(400, "标题不能为空");
            item.Title = title.Length > 120 ? title[..120] : title;
            changed = true;
        }

        if (doc.TryGetProperty("summary", out var s))
        {
            var summary = s.GetString()?.Trim() ?? string.Empty;
            // The summary is cut to 1000 characters; content has no length limit.
            item.Summary = summary.Length > 1000 ? summary[..1000] : summary;
            changed = true;
        }

        if (doc.TryGetProperty("content", out var c))
        {
            item.Content = c.GetString()?.Trim() ?? string.Empty;
            changed = true;
        }

        // Tags and people are replaced only when an array is given. Blanks are dropped, and at
        // most 8 tags and 20 people are kept.
        if (doc.TryGetProperty("tags", out var tg) && tg.ValueKind == JsonValueKind.Array)
        {
            item.Tags = tg.EnumerateArray()
                .Select(x => x.GetString()?.Trim() ?? string.Empty)
                .Where(x => x.Length > 0)
                .Take(8)
                .ToList();
            changed = true;
        }

        if (doc.TryGetProperty("people", out var pp) && pp.ValueKind == JsonValueKind.Array)
        {
            item.People = pp.EnumerateArray()
                .Select(x => x.GetString()?.Trim() ?? string.Empty)
                .Where(x => x.Length > 0)
                .Take(20)
                .ToList();
            changed = true;
        }

        if (doc.TryGetProperty("event_date", out var ed))
        {
            var date = ed.GetString();
            // Blank dates pass SafeDisplay and clear the field to null.
            if (!SafeDisplay(date))
            {
                return HttpResponse.Error(400, "日期格式不安全或过长");
            }

            item.EventDate = string.IsNullOrWhiteSpace(date) ? null : date.Trim();
            changed = true;
        }

        if (doc.TryGetProperty("todo", out var td))
        {
            item.Todo = string.IsNullOrWhiteSpace(td.GetString()) ? null : td.GetString()!.Trim();
            changed = true;
        }

        if (!changed) return HttpResponse.Error(400, "没有需要更新的字段");

        _memory.Update(item);
        // Returns the stored version when it can be re-read, otherwise the edited object.
        return HttpResponse.Json(ToPublic(_repo.Get(item.Id) ?? item));
    }

    HttpResponse ServeAttachment(string id)
    {
        // Resolves the stored name under the uploads directory and gives 404 for any path that
        // lands outside it, such as a name with ..\ segments.
        var item = _repo.Get(id);
        if (item?.StoredName == null) return HttpResponse.Error(404, "没有附件");
        var uploadsRoot = Path.GetFullPath(_memory.UploadsDir) + Path.DirectorySeparatorChar;
        var filePath = Path.GetFullPath(Path.Combine(uploadsRoot, item.StoredName));
        if (!filePath.StartsWith(uploadsRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(filePath))
            return HttpResponse.Error(404, "附件文件不见了");
        return HttpResponse.Bytes(File.ReadAllBytes(filePath), item.MimeType ?? "application/octet-stream");
    }

    // -------- 静态文件 --------

    HttpResponse ServeStatic(HttpRequest request)
    {
        // Only GET and HEAD are served. Static files need no token, which is how the page first
        // obtains its cookie.
        if (request.Method != "GET" && request.Method != "HEAD")
            return HttpResponse.Error(405, "不支持这个方法");

        if (request.Path == "/favicon.ico")
            return HttpResponse.NoContent();

        var relative = request.Path;
        // The root path maps to /index.html.
        if (relative == "/" || relative.Length == 0) relative = "/index.html";

        // The lookup ignores case because the dictionary uses OrdinalIgnoreCase. A missing path
        // without a dot, such as /notes/42, falls back to index.html; a missing path with a dot,
        // such as /missing.js, gets 404.
        if (_staticFiles.TryGetValue(relative, out var file))
            return WithLocalSessionCookie(request, SecureStatic(HttpResponse.Bytes(file.Data, file.Mime)));

        // 深链接刷新时回退到首页
        if (!relative.Contains('.') && _staticFiles.TryGetValue("/index.html", out var index))
            return WithLocalSessionCookie(request, SecureStatic(HttpResponse.Bytes(index.Data, index.Mime)));

        return HttpResponse.Error(404, "找不到这个文件");
    }

    static HttpResponse SecureStatic(HttpResponse response)
    {
        // Every static response carries a Content-Security-Policy. It limits scripts and
        // connections to this origin, blocks plugins, and forbids framing.
        response.Headers.Add(("Content-Security-Policy",
            "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; media-src 'self' blob:; connect-src 'self'; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'"));
        return response;
    }

    /// <summary>每次启动随机生成的本机令牌；静态页通过 ?k= 自动换成 Cookie。</summary>
    public string LocalToken { get; } = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>网页的本机地址。</summary>
    public string Origin { get; set; } = "http://127.0.0.1:5174/";

    /// <summary>
    /// Maps logical paths such as /index.html to their bytes and MIME type. It is filled once by
    /// LoadStaticFiles and only read afterwards.
    /// </summary>
    private readonly Dictionary<string, (byte[] Data, string Mime)> _staticFiles = new(StringComparer.OrdinalIgnoreCase);

    void LoadStaticFiles()
    {
        // Only manifest resources whose names start with the prefix below are loaded.
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        foreach (var name in assembly.GetManifestResourceNames())
        {
            var prefix = "TorvetoWeb";
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

            // 资源名会变成 /index.html、/assets/app.css 这类逻辑路径
            var logicalPath = "/" + name[prefix.Length..].TrimStart('/', '\\').Replace('\\', '/');
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null) continue;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            // The prefix is cut off and backslashes become slashes, so a name like
            // <prefix>\assets\app.css maps to /assets/app.css. A later name that yields the same
            // path overwrites the earlier one.
            _staticFiles[logicalPath] = (ms.ToArray(), MimeOf(logicalPath));
        }
        App.LogInfo($"网页资源已载入 {_staticFiles.Count} 个：{string.Join(", ", _staticFiles.Keys)}");
    }

    /// <summary>
    /// The extension match ignores case. Unknown extensions are served as application/octet-stream.
    /// </summary>
    static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        _ => "application/octet-stream",
    };

    // -------- 输出 --------

    static List<object> ReferencesOf(Services.SearchService.Result result)
    {
        // Prefers the result's scored references, with scores rounded to 4 decimals. Each
        // reference carries one chunk, or none when it has no chunk id.
        var references = new List<object>();
        if (result.References is { Count: > 0 })
        {
            foreach (var reference in result.References)
            {
                references.Add(new
                {
                    record_id = reference.Item.Id,
                    title = reference.Item.Title,
                    created_at = reference.Item.CreatedAt.ToUniversalTime().ToString("o"),
                    content_type = reference.Item.ResolveContentType(),
                    source_type = reference.Item.ResolveSourceType(),
                    score = Math.Round(reference.Score, 4),
                    chunks = reference.ChunkId == null
                        ? Array.Empty<object>()
                        : new object[]
                        {
                            new
                            {
                                chunk_id = reference.ChunkId,
                                chunk_index = reference.ChunkIndex,
                                text = reference.MatchedText ?? "",
                            },
                        },
                });
            }
            return references;
        }

        // 兼容老调用方没传 references 的情况
        foreach (var record in result.Sources)
        {
            // Without references, each source becomes a reference with score 0 and no chunks, so
            // the page always sees the same shape.
            references.Add(new
            {
                record_id = record.Id,
                title = record.Title,
                created_at = record.CreatedAt.ToUniversalTime().ToString("o"),
                content_type = record.ResolveContentType(),
                source_type = record.ResolveSourceType(),
                score = 0.0,
                chunks = Array.Empty<object>(),
            });
        }
        return references;
    }

    /// <summary>
    /// Blank or null passes. Otherwise the length must be within max (80 by default), with no
    /// control character, double or single quote, &amp;, &lt; or &gt;. For example, "next week"
    /// passes and "&lt;b&gt;" fails.
    /// </summary>
    static bool SafeDisplay(string? value, int max = 80)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (value.Length > max) return false;
        foreach (var ch in value)
        {
            if (char.IsControl(ch) || ch is '"' or '&' or '\'' or '<' or '>') return false;
        }
        return true;
    }

    bool HasLocalToken(HttpRequest request)
    {
        // Accepts the token from a request header or from the session cookie set by
        // WithLocalSessionCookie. Comparisons are exact and case-sensitive.
        if (string.Equals(request.Header("X-Torveto-Token"), LocalToken, StringComparison.Ordinal)) return true;
        var cookies = request.Header("Cookie");
        if (string.IsNullOrEmpty(cookies)) return false;
        foreach (var part in cookies.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each cookie pair is split at its first =, and pairs without a name are skipped.
            var i = part.IndexOf('=');
            if (i <= 0) continue;
            if (part[..i].Trim().Equals("torveto_local", StringComparison.Ordinal) && part[(i + 1)..].Trim().Equals(LocalToken, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    HttpResponse WithLocalSessionCookie(HttpRequest request, HttpResponse response)
    {
        // The cookie is set only when the ?k= query equals the token. HttpOnly keeps page scripts
        // from reading it, and SameSite=Strict keeps cross-site requests from carrying it.
        if (request.Query.TryGetValue("k", out var token) && token == LocalToken)
            response.Headers.Add(("Set-Cookie", "torveto_local=" + LocalToken + "; Path=/; HttpOnly; SameSite=Strict"));
        return response;
    }

    /// <summary>Host 头只允许本机回环地址，挡住从远程页面绕过 DNS 的访问。</summary>
    static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var h = host.Trim();
        return h.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) || h.StartsWith("127.0.0.1:", StringComparison.Ordinal) ||
               h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase) ||
               h.Equals("[::1]", StringComparison.OrdinalIgnoreCase) || h.StartsWith("[::1]:", StringComparison.Ordinal);
    }

    static bool IsLoopbackOrigin(string origin)
    {
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
               (uri.Host.Equals("127.0.0.1", StringComparison.Ordinal) ||
                uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("[::1]", StringComparison.Ordinal));
    }

    public static PublicItem ToPublic(Item it)
    {
        // Id and RecordId carry the same value. EventDate is dropped when SafeDisplay rejects it,
        // and a blank index status reads as pending. Times are UTC round-trip strings, and FileUrl
        // points at the attachment route only when the record has a file.
        return new PublicItem
        {
            Id = it.Id,
            RecordId = it.Id,
            Title = it.Title,
            Content = it.Content,
            Summary = it.Summary,
            Tags = it.Tags,
            People = it.People,
            EventDate = SafeDisplay(it.EventDate) ? it.EventDate : null,
            Todo = it.Todo,
            FileName = it.FileName,
            StoredName = it.StoredName,
            MimeType = it.MimeType,
            Status = it.Status,
            ContentType = it.ResolveContentType(),
            SourceType = it.ResolveSourceType(),
            IndexStatus = string.IsNullOrWhiteSpace(it.IndexStatus) ? "pending" : it.IndexStatus,
            IndexedAt = it.IndexedAt?.ToUniversalTime().ToString("o"),
            IndexError = it.IndexError,
            CreatedAt = it.CreatedAt.ToUniversalTime().ToString("o"),
            UpdatedAt = it.UpdatedAt.ToUniversalTime().ToString("o"),
            Origin = it.Origin,
            SourceId = it.SourceId,
            FileUrl = it.HasFile ? "/api/items/" + it.Id + "/file" : null,
        };
    }

    // -------- 请求解析 --------

    static JsonElement? ParseJsonBody(HttpRequest request)
    {
        // An empty body and invalid JSON both give null, so callers cannot tell them apart. The
        // root is cloned because the document is disposed on return.
        if (request.Body.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(request.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing parameter gives an empty string, never null.
    /// </summary>
    static string Query(HttpRequest request, string name)
        => request.Query.TryGetValue(name, out var v) ? v : string.Empty;

    static int QueryInt(HttpRequest request, string name, int fallback)
        => request.Query.TryGetValue(name, out var v) && int.TryParse(v, out var n) ? n : fallback;

    /// <summary>
    /// 解析一段 multipart/form-data。只是上传带图片的记录用的最小实现，
    /// 不支持分块读取大文件——记忆里的图片本来就不该太大。
    /// </summary>
    static bool TryParseMultipart(HttpRequest request, out Dictionary<string, string> fields, out (string name, byte[] data)? file)
    {
        // Returns false for a non-multipart content type, a missing boundary, or a body without a
        // delimiter. Otherwise it returns true, even if no part was usable.
        fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        file = null;

        var contentType = request.ContentType;
        if (contentType is null || !contentType.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            return false;

        var boundary = ExtractBoundary(contentType);
        if (boundary is null) return false;

        var delimiter = Encoding.UTF8.GetBytes("--" + boundary);
        var body = request.Body;

        // Walks from delimiter to delimiter. The loop stops at a closing delimiter followed by --,
        // or when no further delimiter is found.
        int pos = IndexOfBytes(body, delimiter, 0);
        if (pos < 0) return false;
        while (pos >= 0)
        {
            int after = pos + delimiter.Length;

            // 结束分隔符紧跟 "--"
            if (after + 1 < body.Length && body[after] == (byte)'-' && body[after + 1] == (byte)'-') break;

            after = SkipCrlf(body, after);

            int next = IndexOfBytes(body, delimiter, after);
            if (next < 0) break;

            // 分隔符前紧跟的 CRLF 不属于正文
            int partEnd = next;
            // Example: the body "--B\r\nH\r\n\r\nhi\r\n--B--" yields the part "H\r\n\r\nhi" after
            // dropping the CRLF before the next delimiter, and its payload is hi.
            if (partEnd - after >= 2 && body[partEnd - 2] == 13 && body[partEnd - 1] == 10) partEnd -= 2;

            var part = body.AsSpan(after, partEnd - after).ToArray();

            // 拆出「头部」和「正文」
            int headerEnd = IndexOfBytes(part, new byte[] { 13, 10, 13, 10 }, 0);
            // Parts without a blank line between headers and body are skipped.
            if (headerEnd >= 0)
            {
                var headers = Encoding.UTF8.GetString(part, 0, headerEnd);
                var payload = part.AsSpan(headerEnd + 4).ToArray();

                string? fieldName = null;
                string? filename = null;
                foreach (var line in headers.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!line.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var attr in line.Split(';'))
                    {
                        var kv = attr.Trim();
                        // name= and filename= are told apart because "filename=" does not start
                        // with "name=".
                        if (kv.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
                            fieldName = Unquote(kv["name=".Length..]);
                        else if (kv.StartsWith("filename=", StringComparison.OrdinalIgnoreCase))
                            filename = Unquote(kv["filename=".Length..]);
                    }
                }

                if (fieldName is not null)
                {
                    // Only the first file part is kept. A later text field with the same name
                    // overwrites an earlier one.
                    if (filename is not null)
                    {
                        file ??= (filename, payload);
                    }
                    else
                    {
                        fields[fieldName] = Encoding.UTF8.GetString(payload);
                    }
                }
            }

            pos = next;
        }
        return true;
    }

    static string? ExtractBoundary(string contentType)
    {
        // Returns the boundary from the matching parameter with quotes removed, or null when there
        // is none.
        foreach (var part in contentType.Split(';'))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                return Unquote(trimmed["boundary=".Length..]);
        }
        return null;
    }

    static string Unquote(string value)
    {
        value = value.Trim();
        // Removes only a matching pair of double quotes at both ends.
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            value = value[1..^1];
        return value;
    }

    static int SkipCrlf(byte[] data, int index)
    {
        // Skips an optional CR and then an optional LF, so bare LF line endings also work.
        if (index < data.Length && data[index] == 13) index++;
        if (index < data.Length && data[index] == 10) index++;
        return index;
    }

    static int IndexOfBytes(byte[] haystack, byte[] needle, int start)
    {
        // A naive byte scan. An empty needle matches at start, and a start past the end returns
        // -1.
        if (needle.Length == 0) return start;
        for (int i = start; i <= haystack.Length - needle.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j]) { match = false; break; }
            }
            if (match) return i;
        }
        return -1;
    }
}
