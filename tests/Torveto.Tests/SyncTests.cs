/*
 * Tests the sync store's per-account cursors and chat log and the case-insensitive email lookup,
 * each on a fresh database. The last test checks the email code checker and address validation
 * without one.
 */
using Torveto.Data;
using Torveto.Services.MultiUser;
using Xunit;

namespace Torveto.Tests;

public class SyncTests
{
    [Fact]
    public void Sync_cursors_only_move_forward_per_account()
    {
        using var dir = new TempDataDir();
        var a = new SyncStore { ScopeUserId = "a" };
        a.SetSeqCursor("items", 40);
        a.SetSeqCursor("items", 12); // 旧响应不能把游标拉回去
        Assert.Equal(40, a.GetSeqCursor("items"));
        // A cursor that was never set reads as 0, both for another key and for another account.
        Assert.Equal(0, a.GetSeqCursor("chat"));
        Assert.Equal(0, new SyncStore { ScopeUserId = "b" }.GetSeqCursor("items"));
    }

    [Fact]
    public void Chat_append_recent_and_clear_stay_within_one_account()
    {
        using var dir = new TempDataDir();
        var a = new SyncStore { ScopeUserId = "a" };
        var b = new SyncStore { ScopeUserId = "b" };
        var t = DateTime.UtcNow.AddMinutes(-5);
        Assert.True(a.AppendChat("m1", "user", "你好", t));
        Assert.False(a.AppendChat("m1", "user", "你好", t)); // 同步拉回的重复消息不重复存
        Assert.True(a.AppendChat("m2", "assistant", "在", t.AddSeconds(1)));
        Assert.True(b.AppendChat("m3", "user", "别人的", t));

        // The order of ChatRecent is not asserted, so the ids are sorted first. m3 belongs to b
        // and does not appear for a.
        Assert.Equal(new[] { "m1", "m2" }, a.ChatRecent(10).Select(r => r.Id).OrderBy(x => x));
        Assert.Equal(2, a.CountChat());
        // ClearChat returns how many rows it removed and leaves b's message in place.
        Assert.Equal(2, a.ClearChat());
        Assert.Equal(0, a.CountChat());
        Assert.Equal(1, b.CountChat());
    }

    [Fact]
    public void Profile_email_saved_in_mixed_case_is_still_found_by_email()
    {
        using var dir = new TempDataDir();
        var users = new UserRepository();
        users.Initialize();
        users.Create(new User { Id = "u1", Username = "zhang", PasswordHash = "h", Salt = "s", CreatedAt = DateTime.UtcNow });
        users.UpdateProfile("u1", "zhang", "Zhang@Example.com");
        Assert.Equal("u1", users.GetByEmail("zhang@example.com")?.Id);
    }

    [Fact]
    public void Email_code_check_refuses_empty_or_unknown_codes_and_validates_addresses()
    {
        // No code was requested for this address, so both the empty code and the six-digit one are
        // Invalid. The empty one gets a message asking for the code to be filled in.
        var verification = new EmailVerificationService(new ResendEmailService(""));
        Assert.Equal(CodeStatus.Invalid, verification.Check("me@example.com", "", false, out var empty));
        Assert.Equal("请填写验证码", empty);
        Assert.Equal(CodeStatus.Invalid, verification.Check("me@example.com", "123456", false, out _));

        // The address checks reject a space, a second @, an empty label between dots and a domain
        // without a dot.
        Assert.True(EmailVerificationService.IsValidEmail("zhang.san@mail.example.com"));
        Assert.False(EmailVerificationService.IsValidEmail("zhang san@example.com"));
        Assert.False(EmailVerificationService.IsValidEmail("a@b@example.com"));
        Assert.False(EmailVerificationService.IsValidEmail("me@example..com"));
        Assert.False(EmailVerificationService.IsValidEmail("me@localhost"));
    }
}
