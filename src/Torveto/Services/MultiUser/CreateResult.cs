/*
 * Account creation outcome: success, or whether the username or the email is already taken.
 */
namespace Torveto.Services.MultiUser;

public enum CreateResult
{
    Ok,
    UsernameTaken,
    EmailTaken
}
