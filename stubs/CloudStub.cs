// 替身（stubs/，不是拾遗本体）：拾遗账号/同步云端（AuthServerUrl）。
// 登录部分是普通替身：验证码打印在控制台（代替邮件），会话 token 记在内存；
// 同步部分是能用的小型替代：按账号保存各设备推上来的数据，带递增序号，按游标分页返回别的设备推的改动。
// 数据只在进程内存里，重启即清空。
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace Torveto.Stubs;

public sealed class CloudStub
{
    public const int PageSize = 200;
    private static readonly TimeSpan SessionLife = TimeSpan.FromDays(30);

    private sealed record User(string Id, string Username, string Email, byte[] Salt, byte[] Hash);
    private sealed record Session(string UserId, DateTime ExpiresUtc);
    private sealed record Entry(long Seq, string Key, string Device, JsonNode Data);

    private sealed class Account
    {
        public long Seq;
        public readonly Dictionary<string, List<Entry>> Kinds = new()
        {
            ["Items"] = new(), ["Chat"] = new(), ["Files"] = new(), ["Relations"] = new(), ["Profile"] = new(),
        };
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, User> _users = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly Dictionary<string, (string Code, DateTime ExpiresUtc)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _accounts = new();
    private readonly Dictionary<string, string?> _nativeFlows = new(); // flow id → 完成后的 token

    public void Map(WebApplication app)
    {
        app.MapPost("/api/auth/send-code", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            string email = Str(body, "email").ToLowerInvariant();
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Fail(400, "邮箱格式不正确");
            string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            lock (_gate) _codes[email] = (code, DateTime.UtcNow.AddMinutes(10));
            Console.WriteLine($"[云端] 发给 {email} 的验证码：{code}（10 分钟内有效）");
            return Ok(new { message = "验证码已发送（替身：见云端控制台）" });
        });

        app.MapPost("/api/auth/verify-code", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            return CodeValid(Str(body, "email"), Str(body, "code")) ? Ok(new { message = "验证码正确" }) : Fail(400, "验证码错误或已过期");
        });

        app.MapPost("/api/auth/register-email", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            string email = Str(body, "email").ToLowerInvariant(), username = Str(body, "username"), password = Str(body, "password");
            if (!CodeValid(email, Str(body, "code"))) return Fail(400, "验证码错误或已过期");
            if (username.Length < 2 || password.Length < 8) return Fail(400, "用户名至少 2 位，密码至少 8 位");
            lock (_gate)
            {
                if (_users.Values.Any(u => u.Email == email)) return Fail(409, "该邮箱已被注册");
                if (_users.Values.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase))) return Fail(409, "用户名已被占用");
                var user = CreateUser(username, email, password);
                _codes.Remove(email);
                Console.WriteLine($"[云端] 注册 {username} <{email}>");
                return SessionResult(user);
            }
        });

        app.MapPost("/api/auth/login", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            string account = Str(body, "account");
            lock (_gate)
            {
                var user = _users.Values.FirstOrDefault(u => u.Email.Equals(account, StringComparison.OrdinalIgnoreCase)
                                                          || u.Username.Equals(account, StringComparison.OrdinalIgnoreCase));
                if (user is null || !PasswordMatches(user, Str(body, "password"))) return Fail(401, "用户名或密码错误");
                return SessionResult(user);
            }
        });

        app.MapGet("/api/auth/me", (HttpContext ctx) =>
        {
            lock (_gate)
            {
                var token = Token(ctx);
                var user = UserFor(token);
                if (user is null) return Fail(401, "登录已失效");
                _sessions[token] = _sessions[token] with { ExpiresUtc = DateTime.UtcNow + SessionLife }; // 每次使用自动续期
                return Ok(AccountFields(user, token));
            }
        });

        app.MapPost("/api/auth/logout", (HttpContext ctx) =>
        {
            lock (_gate) _sessions.Remove(Token(ctx));
            return Ok(new { });
        });

        app.MapPost("/api/auth/delete", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            lock (_gate)
            {
                var user = UserFor(Token(ctx));
                if (user is null) return Fail(401, "登录已失效");
                if (!PasswordMatches(user, Str(body, "password"))) return Fail(400, "密码不对");
                _users.Remove(user.Id);
                _accounts.Remove(user.Id);
                foreach (var t in _sessions.Where(s => s.Value.UserId == user.Id).Select(s => s.Key).ToList()) _sessions.Remove(t);
                Console.WriteLine($"[云端] 删除账号 {user.Username}");
                return Ok(new { });
            }
        });

        app.MapGet("/api/auth/providers", () => Ok(new { providers = new[] { new { id = "stub", name = "替身登录页" } } }));
        app.MapGet("/api/app/latest", () => Ok(new { version = (string?)null, message = "替身云端不发布版本" }));

        // 原生登录：start 给一个本替身的网页地址；那个网页被打开后，poll 就返回 complete 和会话。
        app.MapPost("/api/auth/native/start", (HttpContext ctx) =>
        {
            string flow = Guid.NewGuid().ToString("N");
            lock (_gate) _nativeFlows[flow] = null;
            return Ok(new { flow_id = flow, url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/native/{flow}" });
        });
        app.MapGet("/native/{flow}", (string flow, string? user) =>
        {
            lock (_gate)
            {
                if (!_nativeFlows.ContainsKey(flow)) return Results.Content("<p>登录请求不存在或已用过</p>", "text/html; charset=utf-8", statusCode: 404);
                string name = string.IsNullOrWhiteSpace(user) ? "native-user" : user.Trim();
                var account = _users.Values.FirstOrDefault(u => u.Username == name)
                              ?? CreateUser(name, name + "@stub.local", RandomNumberGenerator.GetHexString(16));
                _nativeFlows[flow] = NewSession(account);
                Console.WriteLine($"[云端] 原生登录 {flow[..8]} 完成：{name}");
            }
            return Results.Content("<p>已登录，可以回到拾遗了。</p>", "text/html; charset=utf-8");
        });
        app.MapPost("/api/auth/native/poll", async Task<IResult> (HttpContext ctx) => NativeState(Str(await Body(ctx), "flow_id")));
        app.MapPost("/api/auth/native/register", async Task<IResult> (HttpContext ctx) => NativeState(Str(await Body(ctx), "flow_id")));

        app.MapPost("/api/sync", async (HttpContext ctx) =>
        {
            // 一轮同步可带 24 MiB 附件（Base64）加上百条记录，超过 Kestrel 默认的约 30 MB；客户端没有总上限，这里也不设
            ctx.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            string token = Token(ctx);
            var request = await Body(ctx);
            lock (_gate)
            {
                var user = UserFor(token);
                if (user is null) return Fail(401, "登录已失效");
                return Results.Text(Sync(user.Id, token, request).ToJsonString(), "application/json; charset=utf-8");
            }
        });
    }

    /// <summary>有效 token 对应的账号；没有或过期为 null。</summary>
    public string? UserByToken(string token)
    {
        lock (_gate) return UserFor(token)?.Id;
    }

    private User? UserFor(string token)
        => _sessions.TryGetValue(token, out var s) && s.ExpiresUtc > DateTime.UtcNow && _users.TryGetValue(s.UserId, out var u) ? u : null;

    /// <summary>
    /// 一轮同步：先收下这台设备推上来的（同一键的旧版本被新版本取代，序号递增），
    /// 再按各类游标返回别的设备推的改动，每类最多一页，余下的用 More 告诉客户端。
    /// </summary>
    private JsonObject Sync(string userId, string device, JsonNode? request)
    {
        if (!_accounts.TryGetValue(userId, out var account)) _accounts[userId] = account = new Account();

        void Keep(string kind, JsonNode? node, string key)
        {
            if (node is null || string.IsNullOrWhiteSpace(key)) return;
            var list = account.Kinds[kind];
            // 记录和关联：比手上这份旧的不收（客户端拉取时也留 UpdatedAt 较新的）；删除总是收下，客户端让远端删除胜出
            if (kind is "Items" or "Relations" && (bool?)node["Deleted"] != true
                && list.FirstOrDefault(e => e.Key == key) is { } held && UpdatedAt(node) < UpdatedAt(held.Data)) return;
            list.RemoveAll(e => e.Key == key);
            list.Add(new Entry(++account.Seq, key, device, node.DeepClone()));
        }
        foreach (var it in request?["Items"]?.AsArray() ?? new JsonArray()) Keep("Items", it, (string?)it?["Id"] ?? "");
        foreach (var c in request?["Chat"]?.AsArray() ?? new JsonArray()) Keep("Chat", c, (string?)c?["Id"] ?? "");
        foreach (var f in request?["Files"]?.AsArray() ?? new JsonArray()) Keep("Files", f, (string?)f?["Id"] ?? "");
        foreach (var r in request?["Relations"]?.AsArray() ?? new JsonArray()) Keep("Relations", r, (string?)r?["RelationId"] ?? "");
        if (request?["Profile"] is JsonObject p && !account.Kinds["Profile"].Any()) Keep("Profile", p, "profile");

        var response = new JsonObject();
        bool more = false;
        foreach (var (kind, list) in account.Kinds)
        {
            long since = request?["SinceSeq" + kind] is JsonValue v && v.TryGetValue(out long s) ? s : 0;
            var after = list.Where(e => e.Seq > since).OrderBy(e => e.Seq).ToList();
            var page = after.Take(PageSize).ToList();
            more |= after.Count > PageSize;
            long cursor = page.Count > 0 ? page[^1].Seq : Math.Max(since, 0);
            response["SinceSeq" + kind] = cursor;
            var others = page.Where(e => e.Device != device).Select(e => e.Data.DeepClone()).ToList();
            if (kind == "Profile")
            {
                // 资料只有一份：有就一直给，客户端据此不再补推。
                if (list.Count > 0) response["Profile"] = list[^1].Data.DeepClone();
            }
            else
                response[kind] = new JsonArray(others.ToArray());
        }
        response["More"] = more;
        return response;
    }

    private static DateTime UpdatedAt(JsonNode node) => node["UpdatedAt"] is JsonValue v && v.TryGetValue(out DateTime t) ? t : DateTime.MinValue;

    private IResult NativeState(string flow)
    {
        lock (_gate)
        {
            if (!_nativeFlows.TryGetValue(flow, out var token)) return Fail(404, "登录请求不存在");
            if (token is null) return Ok(new { status = "pending" });
            _nativeFlows.Remove(flow);
            var fields = AccountFields(UserFor(token)!, token);
            fields["status"] = "complete";
            fields["token"] = token;
            return Ok(fields);
        }
    }

    private bool CodeValid(string email, string code)
    {
        lock (_gate)
            return _codes.TryGetValue(email.Trim(), out var c) && c.ExpiresUtc > DateTime.UtcNow && code.Trim().Length > 0 && c.Code == code.Trim();
    }

    private User CreateUser(string username, string email, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var user = new User(Guid.NewGuid().ToString("N"), username, email, salt, Hash(password, salt));
        _users[user.Id] = user;
        return user;
    }

    private static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);

    private static bool PasswordMatches(User user, string password) => CryptographicOperations.FixedTimeEquals(Hash(password, user.Salt), user.Hash);

    private string NewSession(User user)
    {
        string token = RandomNumberGenerator.GetHexString(48, lowercase: true);
        _sessions[token] = new Session(user.Id, DateTime.UtcNow + SessionLife);
        return token;
    }

    private IResult SessionResult(User user)
    {
        string token = NewSession(user);
        var fields = AccountFields(user, token);
        fields["token"] = token;
        return Ok(fields);
    }

    /// <summary>AuthService 读的账号字段和这个会话的有效期。</summary>
    private JsonObject AccountFields(User user, string token) => new()
    {
        ["id"] = user.Id,
        ["username"] = user.Username,
        ["email"] = user.Email,
        ["expires_at"] = _sessions[token].ExpiresUtc.ToString("o"),
    };

    private static IResult Ok(object extra)
    {
        var node = JsonSerializer.SerializeToNode(extra) as JsonObject ?? new JsonObject();
        node["ok"] = true;
        return Results.Json(node);
    }

    private static IResult Fail(int status, string message) => Results.Json(new { ok = false, message }, statusCode: status);

    private static string Token(HttpContext ctx) => AiStub.Bearer(ctx);

    private static async Task<JsonNode?> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body); }
        catch (JsonException) { return null; }
    }

    private static string Str(JsonNode? body, string name) => body?[name] is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
}
