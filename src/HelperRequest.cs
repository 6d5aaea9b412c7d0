/*
 * A parsed request. Only apply carries domains, executables and the parent process id; the other
 * operations get empty lists and a parent process id of 0.
 */
namespace FocusPomodoro.Helper;

public sealed record HelperRequest(
    int ProtocolVersion,
    string RequestId,
    HelperOperation Operation,
    IReadOnlyList<string> Domains,
    IReadOnlyList<string> Executables,
    int ParentProcessId = 0);
