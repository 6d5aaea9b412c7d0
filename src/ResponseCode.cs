/*
 * Result codes of a helper response. Protocol writes and reads them as snake_case strings.
 */
namespace FocusPomodoro.Helper;

public enum ResponseCode
{
    Ok,
    InvalidRequest,
    AlreadyRunning,
    HostsFailed,
    DnsFailed,
    UacDenied,
    InternalError,
}
