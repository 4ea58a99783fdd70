/*
 * Keeps the process-wide sign-in state in static properties and mirrors it to a session.json file
 * in the data directory. Initialize must run first: it sets the data directory, prepares the user
 * repository and credential store, adds a placeholder local account only when no account exists,
 * then restores the saved session. When App.Config.AuthServerUrl is set, registration and code
 * checks go to the account server over HTTP; password login always needs it. Each successful
 * server reply sets SyncToken and the expiry, upserts a local user row and saves the file through
 * SetSession or SaveSession, which then raises SessionChanged. Logout, ClearSyncToken and the
 * background /api/auth/me check clear that state again.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Torveto.Data;

namespace Torveto.Services.MultiUser;

/// <summary>当前登录态（静态单例，身份由账号服务器认证）。</summary>
public static class AuthService
{
    /// <summary>
    /// Id of the placeholder account made at startup. RestoreSession refuses to restore it, and
    /// legacy items and vector files are reassigned to it.
    /// </summary>
    public const string LocalUserId = "local";

    private static readonly UserRepository Repo = new();
    /// <summary>
    /// Taken only by AcceptCloudSession and ConfigureEmail, which each replace several fields
    /// together.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>免登录偏好：默认开启，登录/注册页可关闭。</summary>
    public static bool KeepLoggedIn { get; private set; } = true;

    /// <summary>
    /// Starts with an empty API key until ConfigureEmail replaces it. _verification wraps this
    /// instance, so the two are always swapped as a pair.
    /// </summary>
    private static ResendEmailService _email = new(string.Empty, "VeldaRel <no-reply@mailer.example>");
    private static EmailVerificationService _verification = new(_email);
    /// <summary>
    /// Stays empty until Initialize runs; SaveSession writes nothing while it is empty.
    /// </summary>
    private static string _dataDir = string.Empty;

    public static string? CurrentUserId { get; private set; }
    public static User? CurrentUser { get; private set; }
    /// <summary>
    /// Needs both an id and a non-blank token, so a user held without a token counts as signed out.
    /// </summary>
    public static bool IsAuthenticated => CurrentUserId is not null
                                          && !string.IsNullOrWhiteSpace(SyncToken);

    /// <summary>
    /// 账号服务器登录时下发的访问 token。
    /// 没有它就视为"云端未连接"。
    /// </summary>
    public static string? SyncToken { get; private set; }

    /// <summary>免登录有效期（UTC）。</summary>
    public static DateTime? SessionExpiresAt { get; private set; }

    /// <summary>会话变化时触发。</summary>
    public static event Action? SessionChanged;

    /// <summary>
    /// Before Initialize this resolves to a bare relative "session.json".
    /// </summary>
    private static string SessionPath => System.IO.Path.Combine(_dataDir, "session.json");

    /// <summary>启动时初始化：建表，确认至少存在一个账号（兼容升级，绝不替换已有账号）。</summary>
    public static void Initialize(string dataDir)
    {
        // Must be set before RestoreSession, which reads SessionPath built from it.
        _dataDir = dataDir;
        Repo.Initialize();
        CredentialStore.Initialize(dataDir);

        // The placeholder is created only when the table is completely empty, so an upgrade never
        // replaces or adds beside existing accounts.
        if (Repo.GetById(LocalUserId) is null && Repo.Count() == 0)
        {
            // The random 24-byte password is hashed and then dropped, so no one can sign in to
            // this account with a password.
            var (hash, salt) = UserRepository.HashPassword(Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)));
            Repo.Create(new User
            {
                Id = LocalUserId,
                Username = "本机用户",
                PasswordHash = hash,
                Salt = salt,
                CreatedAt = DateTime.UtcNow,
            });
            App.LogInfo("已建立本机账号，升级前的记忆归它");
        }

        // Runs after the tables exist, because restoring may read or upsert a user row.
        RestoreSession();
    }

    /// <summary>
    /// 从 session.json 恢复上次登录。只有账号仍存在（或能用旁注信息重建）才恢复。
    /// </summary>
    private static void RestoreSession()
    {
        SessionFile? persisted = null;
        try
        {
            if (System.IO.File.Exists(SessionPath))
                persisted = JsonSerializer.Deserialize<SessionFile>(System.IO.File.ReadAllText(SessionPath));
        }
        catch (Exception) { /* 旁注损坏就当没有登录态 */ }

        // Both stay null when the file is missing, so the blank-token check below clears the
        // session.
        var userId = persisted?.UserId;
        var token = persisted?.Token;

        // 只在未主动"注销"时恢复上次登录。
        if (string.IsNullOrWhiteSpace(token)) { ClearRuntimeSession(); return; }

        // A missing user id is treated the same as the local id.
        if (userId is null || string.Equals(userId, LocalUserId, StringComparison.Ordinal))
        {
            // 本机账号不允许通过 session.json 恢复——登录态必须来自服务端身份。
            ClearRuntimeSession();
            return;
        }

        var user = Repo.GetById(userId);
        if (user is null && !string.IsNullOrWhiteSpace(token))
        {
            // 孤儿会话：session.json 还在但本地库里没有这个账号。
            // 用 session.json 的身份信息重建账号行，而不是无条件丢登录态。
            if (!string.IsNullOrWhiteSpace(persisted?.Username))
            {
                // The rebuilt row has no password hash; it carries only what session.json kept.
                user = new User
                {
                    Id = userId,
                    Username = persisted.Username!,
                    Email = persisted.Email,
                    CreatedAt = DateTime.UtcNow,
                };
                Repo.UpsertCloudUser(user);
                App.LogInfo($"会话恢复：用 session.json 重建本地身份 {user.Username} ({user.Id})");
            }
        }

        // Reached when the row is missing and session.json had no username to rebuild it from.
        if (user is null) { ClearRuntimeSession(); return; }

        // 免登录已过期就不恢复。
        if (persisted?.ExpiresAt is { } expiry && expiry <= DateTime.UtcNow)
        {
            App.LogInfo($"免登录已过期（{expiry:yyyy-MM-dd HH:mm}Z），需要重新登录");
            ClearRuntimeSession();
            return;
        }

        // No server check happens here; RefreshSessionInBackground validates the token later.
        CurrentUserId = user.Id;
        CurrentUser = user;
        SyncToken = string.IsNullOrWhiteSpace(token) ? null : token;
        SessionExpiresAt = persisted?.ExpiresAt;
        // With a stored expiry the log shows the time it lasts until; with none it says the expiry
        // waits for the startup check.
        var expiryNote = SyncToken == null ? ""
            : SessionExpiresAt is { } kept
                ? $" [token 已恢复，免登录至 {kept:yyyy-MM-dd HH:mm}Z]"
                : " [token 已恢复，有效期待启动校验刷新]";
        App.LogInfo($"会话恢复：{user.Username} ({user.Id}){expiryNote}");
    }

    /// <summary>
    /// Clears memory only: session.json is left as it is and SessionChanged is not raised.
    /// </summary>
    private static void ClearRuntimeSession()
    {
        CurrentUserId = null;
        CurrentUser = null;
        SyncToken = null;
        SessionExpiresAt = null;
    }

    /// <summary>
    /// With KeepLoggedIn off every field is written as null, so the next RestoreSession sees a
    /// blank token and starts signed out.
    /// </summary>
    private static void SaveSession()
    {
        if (_dataDir.Length == 0) return;
        try
        {
            System.IO.Directory.CreateDirectory(_dataDir);
            var file = new SessionFile
            {
                UserId = KeepLoggedIn ? CurrentUserId : null,
                Token = KeepLoggedIn ? SyncToken : null,
                Username = KeepLoggedIn ? CurrentUser?.Username : null,
                Email = KeepLoggedIn ? CurrentUser?.Email : null,
                ExpiresAt = KeepLoggedIn ? SessionExpiresAt : null,
            };
            // The whole file is overwritten on each save; a failed write is swallowed and the
            // in-memory session stays.
            System.IO.File.WriteAllText(SessionPath,
                JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception) { /* 旁注写不进去只是下次要重新登录，不影响当前会话 */ }
    }

    /// <summary>
    /// Sets only the user fields; callers set or clear SyncToken and SessionExpiresAt first so the
    /// saved file matches. It persists before raising SessionChanged.
    /// </summary>
    private static void SetSession(User? user)
    {
        CurrentUserId = user?.Id;
        CurrentUser = user;
        SaveSession();
        SessionChanged?.Invoke();
    }

    /// <summary>
    /// WebView OAuth/邮箱登录成功后，把服务端账号同步到本机并持久化会话。
    /// </summary>
    public static void AcceptCloudSession(string token, string userId, string username,
                                          string? email, DateTime? expiresAt = null)
    {
        // A blank token or id is ignored without raising SessionChanged.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(userId)) return;
        lock (Gate)
        {
            CurrentUserId = userId;
            // The user is built from the arguments, not read from the repository.
            CurrentUser = new User { Id = userId, Username = username, Email = email, CreatedAt = DateTime.UtcNow };
            SyncToken = token;
            SessionExpiresAt = expiresAt;
            // Always switches persistence on, whatever the sign-in page chose before.
            KeepLoggedIn = true;
            // A repository failure is swallowed, so the session still stands and is saved.
            try { Repo.UpsertCloudUser(CurrentUser); } catch { }
            SaveSession();
        }
        // Raised outside the lock so handlers don't run while it is held.
        SessionChanged?.Invoke();
    }

    /// <summary>配置邮箱验证码的发送源。</summary>
    public static void ConfigureEmail(string apiKey, string from = "VeldaRel <no-reply@mailer.example>")
    {
        lock (Gate)
        {
            _email = new ResendEmailService(apiKey, from);
            _verification = new EmailVerificationService(_email);
        }
    }

    /// <summary>
    /// True as soon as a server URL exists, even if local email sending is not set up.
    /// </summary>
    public static bool EmailConfigured => !string.IsNullOrWhiteSpace(App.Config.AuthServerUrl) || _verification.EmailEnabled;

    // ---------------- 邮箱验证码 + 注册（委托给 EmailVerificationService） ----------------

    /// <summary>发送邮箱验证码。配了账号服务器就走服务端 /api/auth/send-code，否则走本地。</summary>
    public static async Task<(bool ok, string message)> SendVerificationCodeAsync(string email)
    {
        // The URL is read on every call, so a config change applies to the next request.
        var cloud = App.Config.AuthServerUrl;
        if (!string.IsNullOrWhiteSpace(cloud))
            return await CloudSendCode(email, cloud);
        return await _verification.SendAsync(email);
    }

    /// <summary>校验验证码但不消费。</summary>
    public static (bool ok, string message) VerifyCode(string email, string code) => VerifyCodeCore(email, code, false);

    /// <summary>校验并消费验证码（找回密码的重置步骤用）。</summary>
    public static (bool ok, string message) VerifyAndConsumeCode(string email, string code) => VerifyCodeCore(email, code, true);

    private static (bool ok, string message) VerifyCodeCore(string email, string code, bool consume)
    {
        var cloud = App.Config.AuthServerUrl;
        if (!string.IsNullOrWhiteSpace(cloud))
            return CloudVerifyCode(email, code, cloud);
        // Only CodeStatus.Valid counts as success; the message comes from the check.
        var st = _verification.Check(email, code, consume, out var msg);
        return (st == CodeStatus.Valid, msg);
    }

    /// <summary>凭邮箱验证码注册（配了账号服务器走服务端）。</summary>
    public static (bool ok, string message, User user) RegisterWithEmail(
        string email, string username, string password, string code,
        bool keepLoggedIn = true)
    {
        // Email is trimmed and lowercased so lookups and the server see one form.
        email = (email ?? string.Empty).Trim().ToLowerInvariant();
        username = (username ?? string.Empty).Trim();
        code = (code ?? string.Empty).Trim();
        // The preference is set before validation, so a rejected attempt still changes it.
        KeepLoggedIn = keepLoggedIn;

        if (!EmailVerificationService.IsValidEmail(email)) return (false, "邮箱格式不正确", null!);
        if (!IsValidUsername(username)) return (false, "用户名需 2~32 位，只能包含中文、字母、数字、下划线、点或短横线", null!);
        // Accepted length is 8 to 128 inclusive: 7 characters fail here, 128 pass the next check.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8) return (false, "密码至少 8 位", null!);
        if (password.Length > 128) return (false, "密码不能超过 128 位", null!);

        var cloudUrl = App.Config.AuthServerUrl;
        if (!string.IsNullOrWhiteSpace(cloudUrl))
        {
            // On this path the server checks the code; no local code state is used.
            var cloud = CloudRegister(email, username, password, code, cloudUrl);
            if (!cloud.ok) return (false, cloud.message, null!);
            // CloudRegister has already set SyncToken and the expiry, so SetSession saves them
            // together with the user.
            SetSession(cloud.user);
            return (true, "注册成功", cloud.user);
        }

        if (!_verification.EmailEnabled) return (false, "邮箱验证码没配置，暂时注册不了（登录和本机记忆库不受影响）", null!);

        // Checked without consuming, so a failed insert below leaves the code usable.
        if (_verification.Check(email, code, consume: false, out var why) != CodeStatus.Valid)
            return (false, why, null!);
        if (Repo.GetByEmail(email) is not null) return (false, "该邮箱已被注册", null!);

        var (hash, salt) = UserRepository.HashPassword(password);
        var user = new User
        {
            Id = Guid.NewGuid().ToString("N"),
            Username = username,
            Email = email,
            PasswordHash = hash,
            Salt = salt,
            CreatedAt = DateTime.UtcNow,
        };
        var created = Repo.Create(user);
        if (created == CreateResult.UsernameTaken) return (false, "用户名已被占用", null!);
        // 唯一索引 + 插入结果作为最终裁决；插入失败时不消费验证码。
        if (created == CreateResult.EmailTaken) return (false, "该邮箱已被注册", null!);
        // Consumed only after the row is created.
        _verification.Consume(email, code);
        // This local path sets no SyncToken.
        SetSession(user);
        return (true, "注册成功", user);
    }

    /// <summary>
    /// 用户名或邮箱 + 密码登录，必须经账号服务器认证。
    /// </summary>
    public static (bool ok, string message, User user) Login(string account, string password,
                                                             bool keepLoggedIn = true)
    {
        account = (account ?? string.Empty).Trim();
        if (account.Length == 0) return (false, "请填写用户名或邮箱", null!);
        if (string.IsNullOrWhiteSpace(password)) return (false, "请填写密码", null!);
        KeepLoggedIn = keepLoggedIn;

        var cloudUrl = App.Config.AuthServerUrl;
        // There is no local password check; without a server URL login always fails.
        if (string.IsNullOrWhiteSpace(cloudUrl))
            return (false, "必须配置账号服务器后才能登录", null!);

        return CloudLogin(account, password, cloudUrl);
    }

    private static (bool ok, string message, User user) CloudLogin(
        string account, string password, string serverUrl)
    {
        try
        {
            // Blocks the calling thread until the reply or the client's 15-second timeout.
            using var resp = CloudHttp.PostAsJsonAsync(
                    serverUrl.TrimEnd('/') + "/api/auth/login",
                    new { account, password })
                .GetAwaiter().GetResult();
            // The body is parsed even on an error status; a non-JSON body throws and is reported
            // as a connection failure.
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var root = doc.RootElement;
            // Needs a success status and an "ok" that is a JSON boolean true; a non-boolean "ok"
            // throws and lands in the catch.
            var cloudOk = resp.IsSuccessStatusCode
                          && root.TryGetProperty("ok", out var okProp)
                          && okProp.GetBoolean();
            if (!cloudOk)
            {
                var msg = root.TryGetProperty("message", out var messageProp) ? messageProp.GetString() : "登录失败";
                return (false, msg ?? "登录失败", null!);
            }

            // A missing id becomes an empty string, not null.
            var id = root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
            var username = root.TryGetProperty("username", out var usernameProp)
                ? usernameProp.GetString() ?? account
                : account;
            var email = root.TryGetProperty("email", out var mailProp)
                ? mailProp.GetString()
                : account.Contains('@') ? account : null;
            var syncToken = root.TryGetProperty("token", out var tokenProp) ? tokenProp.GetString() : null;
            var user = new User { Id = id, Username = username, Email = email, CreatedAt = DateTime.UtcNow };
            // A blank token is stored as null, which keeps IsAuthenticated false.
            SyncToken = string.IsNullOrWhiteSpace(syncToken) ? null : syncToken;
            SessionExpiresAt = ReadTime(root, "expires_at");
            // 云端账号先在本地建立对应的账号行，会话恢复时才能找到它。
            Repo.UpsertCloudUser(user);
            // Saves the token and expiry set just above along with the user.
            SetSession(user);
            App.LogInfo($"登录成功，免登录至 {SessionExpiresAt:yyyy-MM-dd HH:mm}Z（每次使用自动续期）");
            return (true, "登录成功", user);
        }
        catch (Exception ex)
        {
            return (false, "连不上账号服务器：" + ex.Message, null!);
        }
    }

    /// <summary>清除本机会话身份与免登录状态。</summary>
    public static void ClearLocalAccountData()
    {
        // Unlike Logout, this neither calls the server nor clears the remembered credentials.
        CurrentUserId = null;
        CurrentUser = null;
        SyncToken = null;
        SessionExpiresAt = null;
        // Writes session.json with no user or token and raises SessionChanged.
        SetSession(null);
    }

    /// <summary>注销账号：请求账号服务器删除当前账号。</summary>
    public static (bool ok, string message) DeleteAccount(string password)
    {
        // Needs both a token and a server URL; otherwise nothing is sent.
        var token = SyncToken;
        var url = (App.Config.AuthServerUrl ?? string.Empty).TrimEnd('/');
        if (string.IsNullOrWhiteSpace(token) || url.Length == 0)
            return (false, "未登录或没有配置账号服务器");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url + "/api/auth/delete");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(new { password = password ?? string.Empty });
            using var resp = CloudHttp.SendAsync(req).GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var root = doc.RootElement;
            // Success means "ok" is JSON true; the status code is not consulted here.
            var okProp = root.TryGetProperty("ok", out var okValue) && okValue.ValueKind == JsonValueKind.True;
            if (!okProp)
            {
                var msg = root.TryGetProperty("message", out var m) ? m.GetString() : null;
                return (false, msg ?? "删除账号失败");
            }
            // The local session is not cleared by this method.
            return (true, "账号已删除");
        }
        catch (Exception ex)
        {
            return (false, "删除账号失败：" + ex.Message);
        }
    }

    /// <summary>
    /// 启动后查一次服务端会话：token 失效就清掉；
    /// 连不通则保持现状。
    /// </summary>
    public static void RefreshSessionInBackground()
    {
        // The token is captured now so the check is tied to the session that existed at this
        // moment.
        var token = SyncToken;
        var url = (App.Config.AuthServerUrl ?? string.Empty).TrimEnd('/');
        if (string.IsNullOrWhiteSpace(token) || url.Length == 0) return;

        // Fire-and-forget: the method returns before the request finishes.
        _ = Task.Run(async () =>
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url + "/api/auth/me");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using var resp = await CloudHttp.SendAsync(req);
                // 校验期间已重新登录或换了账号：结果只管旧 token，不动新会话
                if (SyncToken != token) return;
                // Only 401 clears the session; ClearSyncToken also saves the file and raises
                // SessionChanged.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // token 已过期或被注销 —— 清掉，让下次操作走登录引导
                    App.LogInfo("启动校验：免登录已失效，需要重新登录");
                    ClearSyncToken();
                    return;
                }
                // Other error statuses leave the session untouched, the same as a network failure.
                if (!resp.IsSuccessStatusCode) return;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // 服务端返回新的有效期就更新并落盘。
                var fresh = ReadTime(doc.RootElement, "expires_at");
                // Saves only when the server sends an expiry that differs from the one held.
                if (fresh != null && fresh != SessionExpiresAt)
                {
                    SessionExpiresAt = fresh;
                    SaveSession();
                    App.LogInfo($"免登录有效期已续期至 {fresh:yyyy-MM-dd HH:mm}Z");
                }
            }
            catch (Exception ex)
            {
                App.LogInfo("启动校验会话失败（不影响使用）: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Thin wrappers over CredentialStore; Logout also clears it.
    /// </summary>
    public static void RememberPassword(string account, string password)
    {
        CredentialStore.Save(account, password);
    }

    public static void ForgetPassword()
    {
        CredentialStore.Clear();
    }

    public static (string account, string password)? LoadRemembered()
    {
        return CredentialStore.Load();
    }

    /// <summary>
    /// Only string values count; a missing, numeric or unparsable value gives null.
    /// </summary>
    private static DateTime? ReadTime(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        // RoundtripKind honours a "Z" or offset, then the result is turned into UTC: a value at
        // 08:00 with +08:00 becomes 00:00 UTC. A value with no zone is read as local time.
        return DateTime.TryParse(value.GetString(), null,
                   System.Globalization.DateTimeStyles.RoundtripKind, out var time)
            ? time.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// The only server call that awaits instead of blocking.
    /// </summary>
    private static async Task<(bool ok, string message)> CloudSendCode(
        string email, string serverUrl)
    {
        try
        {
            using var resp = await CloudHttp.PostAsJsonAsync(
                serverUrl.TrimEnd('/') + "/api/auth/send-code",
                new { email });
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var ok = resp.IsSuccessStatusCode
                     && root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;
            var msg = root.TryGetProperty("message", out var m) ? m.GetString() : null;
            // The server's message wins; the fixed text is used only when it sends none.
            return (ok, msg ?? (ok ? "验证码已发送" : "验证码发送失败"));
        }
        catch (Exception ex) { return (false, "连不上账号服务器：" + ex.Message); }
    }

    /// <summary>
    /// Blocks like CloudLogin and sends only the email and code.
    /// </summary>
    private static (bool ok, string message) CloudVerifyCode(string email, string code, string serverUrl)
    {
        try
        {
            using var resp = CloudHttp.PostAsJsonAsync(
                    serverUrl.TrimEnd('/') + "/api/auth/verify-code",
                    new { email, code })
                .GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var root = doc.RootElement;
            var ok = resp.IsSuccessStatusCode
                     && root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;
            var msg = root.TryGetProperty("message", out var m) ? m.GetString() : null;
            return (ok, msg ?? (ok ? "验证码正确" : "验证码不正确或已过期"));
        }
        catch (Exception ex) { return (false, "连不上账号服务器：" + ex.Message); }
    }

    /// <summary>
    /// Sets SyncToken and the expiry directly; the caller then calls SetSession to save them with
    /// the user.
    /// </summary>
    private static (bool ok, string message, User user) CloudRegister(
        string email, string username, string password, string code, string serverUrl)
    {
        try
        {
            using var resp = CloudHttp.PostAsJsonAsync(
                    serverUrl.TrimEnd('/') + "/api/auth/register-email",
                    new { email, username, password, code })
                .GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var cloudOk = resp.IsSuccessStatusCode
                          && root.TryGetProperty("ok", out var okProp)
                          && okProp.GetBoolean();
            if (!cloudOk)
            {
                var msg = root.TryGetProperty("message", out var m) ? m.GetString() : "注册失败";
                return (false, msg ?? "注册失败", null!);
            }

            var id = root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
            var name = root.TryGetProperty("username", out var nameProp) ? nameProp.GetString() ?? username : username;
            // Falls back to the submitted, already normalised email when the reply has none.
            var mail = root.TryGetProperty("email", out var mailProp) ? mailProp.GetString() : email;
            var syncToken = root.TryGetProperty("token", out var tokenProp) ? tokenProp.GetString() : null;
            SyncToken = string.IsNullOrWhiteSpace(syncToken) ? null : syncToken;
            SessionExpiresAt = ReadTime(root, "expires_at");
            var user = new User { Id = id, Username = name, Email = mail, CreatedAt = DateTime.UtcNow };
            Repo.UpsertCloudUser(user);
            return (true, "注册成功", user);
        }
        catch (Exception ex)
        {
            return (false, "连不上账号服务器：" + ex.Message, null!);
        }
    }

    /// <summary>
    /// char.IsLetterOrDigit accepts Unicode letters, including Chinese. Length counts UTF-16 chars:
    /// "ab" passes, "a b" fails on the space.
    /// </summary>
    private static bool IsValidUsername(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) return false;
        var v = username.Trim();
        if (v.Length < 2 || v.Length > 32) return false;
        foreach (var ch in v)
        {
            if (!(char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_'))
                return false;
        }
        return true;
    }

    /// <summary>本机账号库不能绕过服务端认证建立软件身份。</summary>
    public static (bool ok, string message, User user) LoginLocal() =>
        (false, "本机记忆库不能作为登录方式，请使用邮箱注册或登录", null!);

    /// <summary>退出回到未登录状态，会话不会被复原。</summary>
    public static void Logout()
    {
        // 先通知服务端作废会话。
        // 不等结果：用户退出时网不一定在线，本地退出不能被卡住。
        var token = SyncToken;
        // The token was captured above, so the background request keeps it after the fields are
        // cleared below.
        var url = (App.Config.AuthServerUrl ?? string.Empty).TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(token) && url.Length > 0)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, url + "/api/auth/logout");
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    using var resp = await CloudHttp.SendAsync(req);
                }
                catch (Exception) { /* 没注销成功也继续退出本地会话 */ }
            });
        }
        // Cleared at once without waiting for the server, so the local sign-out finishes even when
        // offline.
        SyncToken = null;
        SessionExpiresAt = null;
        // 退出 = 忘记这台机器的凭据，避免下次自动灌到输入框
        CredentialStore.Clear();
        // Saves an empty session, so the next start restores nothing, then raises SessionChanged.
        SetSession(null);
    }

    /// <summary>丢弃失效的同步会话（不动本地账号），让下一次操作重新走登录引导。</summary>
    public static void ClearSyncToken()
    {
        // Also drops CurrentUser through SetSession(null); the account row in the repository
        // stays.
        App.LogInfo("登录已失效（token 过期或被注销），需要重新登录");
        SyncToken = null;
        SessionExpiresAt = null;
        SetSession(null);
    }

    /// <summary>
    /// 账号资料（用户名/邮箱）变更后回写账号库和旁注会话文件。
    /// </summary>
    public static void PersistCurrentUser()
    {
        var user = CurrentUser;
        // Returns early when there is no user or when IsLocal is true.
        if (user is null || user.IsLocal) return;
        // Writes the profile to the repository, then rewrites session.json so a rebuilt row after
        // restore gets the new name and email.
        try { Repo.UpdateProfile(user.Id, user.Username, user.Email); SaveSession(); }
        catch (Exception ex) { App.LogInfo("回写账号资料失败: " + ex.Message); }
    }

    /// <summary>
    /// 把没有归属的历史记录归到本机账号名下（兼容升级：不丢数据）。
    /// </summary>
    public static void ClaimLegacyItems()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // Touches only rows with a null owner, so running it again updates 0 rows.
        cmd.CommandText = "UPDATE items SET user_id=$u WHERE user_id IS NULL";
        cmd.Parameters.AddWithValue("$u", LocalUserId);
        var n = cmd.ExecuteNonQuery();
        if (n > 0) App.LogInfo($"已把 {n} 条升级前的记忆归到本机账号");
    }

    /// <summary>
    /// 把旧版全局向量索引改到本机账号的 workspace 名下。
    /// 目标文件已存在时不覆盖。
    /// </summary>
    public static void MigrateVectorWorkspace(string dataDir)
    {
        var vectorsDir = System.IO.Path.Combine(dataDir, "vectors");
        foreach (var suffix in new[] { ".vectors.json", ".meta.json" })
        {
            var legacy = System.IO.Path.Combine(vectorsDir, "default" + suffix);
            // Both suffixes move independently; a failure on one does not stop the other.
            var target = System.IO.Path.Combine(vectorsDir, LocalUserId + suffix);
            try
            {
                // When the target already exists the legacy file is left where it is. Only
                // IOException is caught; other errors propagate to the caller.
                if (System.IO.File.Exists(legacy) && !System.IO.File.Exists(target))
                {
                    System.IO.File.Move(legacy, target);
                    App.LogInfo($"向量库 workspace 迁移 default{suffix} → {LocalUserId}{suffix}");
                }
            }
            catch (System.IO.IOException ex) { App.LogInfo("向量库迁移失败 " + suffix + ": " + ex.Message); }
        }
    }

    /// <summary>访问账号服务器用的 HttpClient（15 秒超时）。</summary>
    private static readonly HttpClient CloudHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>session.json 的结构：身份 + 同步凭据 + 免登录有效期。</summary>
    private sealed class SessionFile
    {
        /// <summary>
        /// Serialized with default options, so the JSON keys are these property names as written.
        /// </summary>
        public string? UserId { get; set; }
        public string? Token { get; set; }
        public string? Username { get; set; }
        public string? Email { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}
