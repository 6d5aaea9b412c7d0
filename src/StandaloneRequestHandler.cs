/*
 * Answers status and clear when no worker runs; the orchestrator holds the worker lock meanwhile.
 * Status reports an inactive session, and clear removes a block that a worker left behind.
 */
namespace FocusPomodoro.Helper;

public sealed class StandaloneRequestHandler
{
    private readonly HostsFileBlocker _hosts;

    public StandaloneRequestHandler(HostsFileBlocker hosts)
    {
        _hosts = hosts;
    }

    public static HelperResponse Failure(HelperRequest request, ResponseCode code, string message)
    {
        return new HelperResponse(Protocol.CurrentVersion, request.RequestId, false, code, new { message });
    }

    /// <summary>
    /// Apply never reaches this handler: Program hands it to the worker.
    /// </summary>
    public HelperResponse Handle(HelperRequest request) => request.Operation switch
    {
        HelperOperation.Status => new HelperResponse(
            Protocol.CurrentVersion,
            request.RequestId,
            true,
            ResponseCode.Ok,
            new { active = false, domains = Array.Empty<string>(), executables = Array.Empty<string>() }),
        HelperOperation.Clear => _hosts.Unblock(request),
        _ => throw new ArgumentOutOfRangeException(nameof(request)),
    };
}
