/*
 * Creates or opens the named mutex behind WindowsWorkerLock.
 */
using System.Security.AccessControl;

namespace FocusPomodoro.Helper;

public interface INamedMutexFactory
{
    INamedMutexHandle Create(string name, MutexSecurity security);
}

public interface INamedMutexHandle : IDisposable
{
    bool TryAcquire();

    void Release();
}
