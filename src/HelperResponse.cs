/*
 * Response envelope that Protocol writes and reads as camelCase JSON.
 */
namespace FocusPomodoro.Helper;

public sealed record HelperResponse(int ProtocolVersion, string RequestId, bool Success, ResponseCode Code, object? Details);
