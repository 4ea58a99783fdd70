/*
 * Holds one account's stored fields and reports it as local when its Id equals
 * AuthService.LocalUserId.
 */
namespace Torveto.Services.MultiUser;

/// <summary>
/// 注册用户账号。每个账号一条记录，密码以哈希加独立 salt 存储。
/// </summary>
public sealed class User
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Only this string may be null; the other string fields start empty instead.
    /// </summary>
    public string? Email { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    /// <summary>Id 为 "local" 的本机虚拟用户。</summary>
    public bool IsLocal => Id == AuthService.LocalUserId;
}
