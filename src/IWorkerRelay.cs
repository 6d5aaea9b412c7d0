/*
 * Hands a request to the running worker; null means no worker answered.
 */
namespace FocusPomodoro.Helper;

public interface IWorkerRelay
{
    Task<HelperResponse?> TrySendAsync(HelperRequest request, CancellationToken cancellationToken);
}
