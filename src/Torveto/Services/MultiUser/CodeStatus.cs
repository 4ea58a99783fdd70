/*
 * Result of checking a submitted code, separating wrong and expired codes from exceeded attempts.
 */
namespace Torveto.Services.MultiUser;

public enum CodeStatus
{
    Valid,
    Invalid,
    Expired,
    TooManyAttempts
}
