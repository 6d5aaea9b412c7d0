/*
 * Derives the per-user mutex and pipe names from a SID. It rejects empty or whitespace input and
 * any character other than a letter, digit or hyphen.
 */
namespace FocusPomodoro.Helper;

public sealed record UserScopedNames(string MutexName, string PipeName)
{
    public static UserScopedNames ForSid(string sid)
    {
        if (string.IsNullOrWhiteSpace(sid) || sid.Any(character => !char.IsLetterOrDigit(character) && character != '-'))
        {
            throw new ArgumentException("A Windows SID is required.", nameof(sid));
        }

        return new UserScopedNames($@"Global\FocusPomodoro.Helper.{sid}.v1", $"FocusPomodoro.Helper.{sid}.v1");
    }
}
