/*
 * The operations a request can ask for; Protocol maps them to "apply", "clear" and "status".
 */
namespace FocusPomodoro.Helper;

public enum HelperOperation
{
    Apply,
    Clear,
    Status,
}
