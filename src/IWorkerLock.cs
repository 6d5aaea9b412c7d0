/*
 * The single-worker lock. TryAcquire returns null while another holder owns it; disposing the
 * lease frees it.
 */
namespace FocusPomodoro.Helper;

public interface IWorkerLock
{
    IWorkerLease? TryAcquire();
}

public interface IWorkerLease : IDisposable
{
}
