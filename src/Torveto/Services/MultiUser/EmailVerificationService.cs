/*
 * Issues and checks six-digit email codes, keeping one code in memory for each trimmed address,
 * with addresses compared case-insensitively. SendAsync validates the address and applies a
 * per-address 60-second cooldown and a cap of 20 sends per hour for all addresses together. It
 * then sends the mail through ResendEmailService outside the lock, and afterwards re-checks the
 * cap and records the code. Check removes an entry when it has expired, when a correct code is
 * consumed, or on the fifth wrong try. Verify wraps Check, and Consume and Clear drop entries
 * later. A single lock object guards all shared state.
 */
using System.Security.Cryptography;

namespace Torveto.Services.MultiUser;

/// <summary>
/// 邮箱验证码服务。具体策略：
/// <list type="bullet">
/// <item><description>60 秒防刷（同邮箱）</description></item>
/// <item><description>每小时总发送上限 20 条（所有邮箱合计）</description></item>
/// <item><description>6 位数字随机码，5 分钟过期，最多试错 5 次，超过即作废</description></item>
/// </list>
/// 调用方把邮箱传进来；邮箱不存在的情况由各路由自己判断（注册要求**不存在**，重置要求**存在**）。
/// </summary>
public sealed class EmailVerificationService
{
    /// <summary>
    /// Each address has one outstanding code. A new send replaces the whole entry, so
    /// FailedAttempts starts again at 0.
    /// </summary>
    private sealed class Entry
    {
        public string Code = string.Empty;
        public DateTime IssuedAt;
        public DateTime ExpiresAt;
        public int FailedAttempts;
    }

    private const int MaxAttempts = 5;
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ResendCooldown = TimeSpan.FromSeconds(60);

    private readonly ResendEmailService _email;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _codes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Times of successful sends across all addresses. Each send prunes entries older than one hour
    /// before counting.
    /// </summary>
    private readonly List<DateTime> _recentSends = new();

    public EmailVerificationService(ResendEmailService email)
    {
        _email = email;
    }

    public bool EmailEnabled => _email.Enabled;

    /// <summary>
    /// 生成并发送验证码。返回 (是否成功, 用户可读的中文说明)；失败原因如 60s 防刷 / 1h 上限
    /// / 邮箱非法 / 邮件服务异常。
    /// </summary>
    public async Task<(bool Ok, string Message)> SendAsync(string email, CancellationToken ct = default)
    {
        email = Normalize(email);
        if (!IsValidEmail(email)) return (false, "邮箱格式不正确");
        if (!_email.Enabled) return (false, "邮件服务未配置，无法发送验证码");

        lock (_gate)
        {
            // The cooldown is measured from the stored entry's IssuedAt. For example, a code
            // issued at 10:00:00 refuses a resend at 10:00:45 and allows one at 10:01:00. Once the
            // entry has been removed by verification, expiry or Clear, no cooldown applies.
            if (_codes.TryGetValue(email, out var entry) && DateTime.UtcNow - entry.IssuedAt < ResendCooldown)
            {
                return (false, "发送太频繁，请 1 分钟后再试");
            }
            var cutoff = DateTime.UtcNow.AddHours(-1);
            _recentSends.RemoveAll(t => t < cutoff);
            // The cap is checked before any mail is sent, so a refused request costs no email.
            if (_recentSends.Count >= 20) return (false, "发送太频繁，请稍后再试");
        }

        // GetInt32 returns 0 to 999999, and "D6" zero-pads it, so 4217 becomes "004217" and every
        // code has exactly six digits.
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var now = DateTime.UtcNow;

        var body = $"""
        <div style="font-family:Segoe UI,Microsoft YaHei,sans-serif;max-width:480px;margin:0 auto;padding:24px;color:#171714">
          <h2 style="margin:0 0 12px">拾遗验证码</h2>
          <p style="margin:0 0 8px">你的验证码是：</p>
          <div style="font-size:32px;font-weight:700;letter-spacing:8px;padding:12px 16px;background:#f5f1e9;border-radius:8px;display:inline-block">{code}</div>
          <p style="margin:16px 0 0;color:#858077;font-size:12px">5 分钟内有效，最多可试 5 次，请勿泄露给他人。如果不是你本人操作，请忽略这封邮件。</p>
        </div>
        """;

        // Awaited outside the lock because C# forbids await inside a lock block.
        var (ok, detail) = await _email.SendAsync(email, "拾遗验证码", body, ct);
        if (!ok) return (false, string.IsNullOrEmpty(detail) ? "邮件发送失败，请稍后再试" : detail);

        lock (_gate)
        {
            // Checked again because concurrent sends may have filled the hourly cap during the
            // await. The cutoff uses the pre-send time now.
            _recentSends.RemoveAll(t => t < now.AddHours(-1));
            if (_recentSends.Count >= 20) return (false, "发送太频繁，请稍后再试");
            _recentSends.Add(now);
            // Overwriting the entry makes any earlier code for this address stop matching.
            _codes[email] = new Entry
            {
                Code = code,
                IssuedAt = now,
                ExpiresAt = now + Ttl,
            };
        }

        return (true, "验证码已发送");
    }

    /// <summary>
    /// 校验验证码。通过时通过 consume=true 会把这枚码作废（防重放）；consume=false 用
    /// 于"业主先点发送码、后点最终注册"这类需要再校验一次的场景。
    /// </summary>
    public bool Verify(string email, string code, bool consume = true)
    {
        return Check(email, code, consume, out _) == CodeStatus.Valid;
    }

    /// <summary>
    /// 同 Verify，但在校验失败时报出**原因**（过期 / 试错太多 / 不正确），调用方直接
    /// 转告用户。
    /// </summary>
    public CodeStatus Check(string email, string code, bool consume, out string message)
    {
        email = Normalize(email);
        // Only surrounding spaces are removed, and the comparison below is ordinal, so the digits
        // must match exactly.
        code = (code ?? string.Empty).Trim();
        if (code.Length == 0) { message = "请填写验证码"; return CodeStatus.Invalid; }

        lock (_gate)
        {
            if (!_codes.TryGetValue(email, out var e)) { message = "验证码不对或已过期"; return CodeStatus.Invalid; }
            // Expired entries leave the dictionary only here, in Consume, in Clear, or when a new
            // send overwrites them.
            if (e.ExpiresAt <= DateTime.UtcNow)
            {
                _codes.Remove(email);
                message = "验证码已过期，请重新获取";
                return CodeStatus.Expired;
            }
            // With consume false, a match leaves the entry and its FailedAttempts untouched, so a
            // later call can check the same code again.
            if (string.Equals(e.Code, code, StringComparison.Ordinal))
            {
                if (consume) _codes.Remove(email);
                message = consume ? "验证通过" : "验证通过";
                return CodeStatus.Valid;
            }
            // With MaxAttempts 5, wrong tries report 4, 3, 2 and then 1 remaining. The fifth wrong
            // try removes the code and returns TooManyAttempts.
            e.FailedAttempts++;
            if (e.FailedAttempts >= MaxAttempts)
            {
                _codes.Remove(email);
                message = "试错太多次，验证码已作废，请重新获取";
                return CodeStatus.TooManyAttempts;
            }
            message = $"验证码不对，还可试 {MaxAttempts - e.FailedAttempts} 次";
            return CodeStatus.Invalid;
        }
    }

    /// <summary>作废一枚已通过预校验的验证码。</summary>
    public void Consume(string email, string code)
    {
        email = Normalize(email);
        code = (code ?? string.Empty).Trim();
        lock (_gate)
        {
            // The entry is removed only if the code still matches, so an older code cannot cancel
            // a newer one issued in between.
            if (_codes.TryGetValue(email, out var e) && string.Equals(e.Code, code, StringComparison.Ordinal))
                _codes.Remove(email);
        }
    }

    public void Clear(string email)
    {
        lock (_gate) _codes.Remove(Normalize(email));
    }

    private static string Normalize(string email) => (email ?? string.Empty).Trim();

    /// <summary>
    /// 邮箱格式校验：必须是 `local@domain.tld`，域名必须含点，且只含字母、数字、-、.、_。
    /// </summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        email = email.Trim();
        // Bounds are 6 to 254 characters after trimming.
        if (email.Length < 6 || email.Length > 254) return false;
        if (email.Any(char.IsWhiteSpace)) return false;
        var at = email.IndexOf('@');
        // There must be exactly one '@', and it cannot be the first character. The local part is
        // checked only for being non-empty.
        if (at <= 0 || at != email.LastIndexOf('@')) return false;
        var domain = email[(at + 1)..];
        if (domain.Length < 3) return false;
        // 不能以点开头或结尾，不能有连续的点
        if (domain.StartsWith('.') || domain.EndsWith('.') || domain.Contains("..")) return false;
        // 必须含至少一个点
        if (domain.IndexOf('.') < 0) return false;
        // 域名只允许字母、数字、-、.、_
        foreach (var c in domain)
        {
            // char.IsLetterOrDigit accepts Unicode letters, so domains with non-ASCII letters
            // pass.
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '.' && c != '_') return false;
        }
        return true;
    }
}
