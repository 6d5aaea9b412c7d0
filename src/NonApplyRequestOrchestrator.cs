/*
 * Answers a non-apply request by relaying it to a running worker. If no worker answers and the
 * worker lock is free, it handles the request directly while holding the lock, so no worker can
 * start in the meantime.
 */
namespace FocusPomodoro.Helper;

public sealed class NonApplyRequestOrchestrator
{
    private readonly IWorkerRelay _relay;
    private readonly IWorkerLock _workerLock;
    private readonly StandaloneRequestHandler _standalone;

    public NonApplyRequestOrchestrator(IWorkerRelay relay, IWorkerLock workerLock, StandaloneRequestHandler standalone)
    {
        _relay = relay;
        _workerLock = workerLock;
        _standalone = standalone;
    }

    public async Task<HelperResponse> HandleAsync(HelperRequest request, CancellationToken cancellationToken)
    {
        HelperResponse? relayed = await _relay.TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        if (relayed is not null)
        {
            return relayed;
        }

        IWorkerLease? lease = _workerLock.TryAcquire();
        try
        {
            if (lease is not null)
            {
                return _standalone.Handle(request);
            }

            // The lock is held elsewhere, yet the first relay got no answer. The relay is tried
            // once more before reporting AlreadyRunning.
            relayed = await _relay.TrySendAsync(request, cancellationToken).ConfigureAwait(false);
            return relayed ?? StandaloneRequestHandler.Failure(
                request,
                ResponseCode.AlreadyRunning,
                "A worker owns the session but its transport is not ready.");
        }
        finally
        {
            lease?.Dispose();
        }
    }
}
