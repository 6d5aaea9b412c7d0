/*
 * The named-mutex worker lock admits one lease at a time.
 */
namespace FocusPomodoro.Helper.Tests;

public sealed class WorkerLockTests
{
    [Fact]
    public void SecondAcquireFailsUntilFirstLeaseIsDisposed()
    {
        var workerLock = new WindowsWorkerLock(TestHost.NewNames().MutexName, TestHost.Sid);

        IWorkerLease? first = workerLock.TryAcquire();
        Assert.NotNull(first);
        Assert.Null(workerLock.TryAcquire());

        first.Dispose();
        using IWorkerLease? again = workerLock.TryAcquire();
        Assert.NotNull(again);
    }
}
