/*
 * Implements the single-worker lock over a named Windows mutex secured by WindowsSecurityPolicy.
 * TryAcquire creates or opens the mutex through a factory and tries to take it without waiting. On
 * success it returns a lease whose Dispose releases and closes the mutex. A Windows mutex belongs
 * to the thread that acquired it and can only be released there, so the system factory gives each
 * handle its own thread. Creation, waits, releases and closing all run on that thread, and callers
 * block until their command finishes.
 */
using System.Security.AccessControl;
using System.Collections.Concurrent;
using System.Security.Principal;

namespace FocusPomodoro.Helper;

public sealed class WindowsWorkerLock : IWorkerLock
{
    private readonly string _name;
    private readonly SecurityIdentifier _userSid;
    private readonly INamedMutexFactory _factory;

    public WindowsWorkerLock(string name, SecurityIdentifier userSid)
        : this(name, userSid, new SystemNamedMutexFactory())
    {
    }

    public WindowsWorkerLock(string name, SecurityIdentifier userSid, INamedMutexFactory factory)
    {
        _name = name;
        _userSid = userSid;
        _factory = factory;
    }

    /// <summary>
    /// Each call builds a fresh handle. On failure the handle is closed at once, so a caller can
    /// retry later without leaking it. null means some other thread or process owns the mutex.
    /// </summary>
    public IWorkerLease? TryAcquire()
    {
        INamedMutexHandle mutex = _factory.Create(_name, WindowsSecurityPolicy.CreateMutexSecurity(_userSid));
        if (!mutex.TryAcquire())
        {
            mutex.Dispose();
            return null;
        }

        return new WorkerLease(mutex);
    }

    private sealed class WorkerLease : IWorkerLease
    {
        private readonly INamedMutexHandle _mutex;
        private bool _disposed;

        public WorkerLease(INamedMutexHandle handle)
        {
            _mutex = handle;
        }

        /// <summary>
        /// Repeat calls do nothing, and the finally closes the handle even if Release throws.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                _mutex.Release();
            }
            finally
            {
                _mutex.Dispose();
            }
        }
    }
}

public sealed class SystemNamedMutexFactory : INamedMutexFactory
{
    public INamedMutexHandle Create(string name, MutexSecurity security)
    {
        return new DedicatedThreadHandle(name, security);
    }

    private sealed class DedicatedThreadHandle : INamedMutexHandle
    {
        private readonly Thread _ownerThread;
        /// <summary>
        /// Work queue consumed only by the owner thread. Invoke adds commands, and Dispose ends the
        /// queue with CompleteAdding.
        /// </summary>
        private readonly BlockingCollection<Action> _commands = [];
        /// <summary>
        /// Completes once the mutex exists, or faults with the creation error, so the constructor
        /// can block on it.
        /// </summary>
        private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Mutex? _mutex;
        /// <summary>
        /// Read and written only on the owner thread.
        /// </summary>
        private bool _acquired;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked, so the body of Dispose runs once.
        /// </summary>
        private int _disposed;

        public DedicatedThreadHandle(string name, MutexSecurity security)
        {
            _ownerThread = new Thread(() => Run(name, security))
            {
                IsBackground = true,
                Name = "FocusPomodoro named-mutex owner",
            };
            _ownerThread.Start();
            // Blocks until the owner thread has created the mutex. A creation failure is rethrown
            // here, so no half-built handle is returned.
            _started.Task.GetAwaiter().GetResult();
        }

        public bool TryAcquire()
        {
            return Invoke(() =>
            {
                try
                {
                    // A timeout of 0 tests the mutex and returns at once instead of waiting for
                    // the current owner.
                    _acquired = _mutex!.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // The previous owner's thread ended without releasing the mutex; the wait
                    // still grants ownership to this thread, so it counts as acquired.
                    _acquired = true;
                }
                return _acquired;
            });
        }

        public void Release()
        {
            Invoke(() =>
            {
                // Releasing when the mutex isn't held does nothing, so lease disposal and Dispose
                // can both reach this point.
                if (_acquired)
                {
                    _mutex!.ReleaseMutex();
                    _acquired = false;
                }
                return true;
            });
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // allowDisposed is required because _disposed was already set above, and the final
            // release must still run on the owner thread.
            Invoke(() =>
            {
                if (_acquired)
                {
                    _mutex!.ReleaseMutex();
                    _acquired = false;
                }
                return true;
            }, allowDisposed: true);
            // Ends the consuming loop in Run, whose finally disposes the mutex. Join waits for
            // that before the queue is disposed.
            _commands.CompleteAdding();
            _ownerThread.Join();
            _commands.Dispose();
        }

        private void Run(string name, MutexSecurity security)
        {
            try
            {
                // initiallyOwned is false, so ownership is taken only through TryAcquire. The out
                // value reporting whether the mutex was newly created is ignored.
                _mutex = MutexAcl.Create(false, name, out _, security);
                _started.TrySetResult();
                // Runs queued commands one by one until CompleteAdding. Each command catches its
                // own exceptions, so the loop ends only on completion.
                foreach (Action command in _commands.GetConsumingEnumerable())
                {
                    command();
                }
            }
            catch (Exception exception)
            {
                // Reports a creation failure to the waiting constructor. After startup,
                // TrySetResult has already run, so this call has no effect.
                _started.TrySetException(exception);
            }
            finally
            {
                // Releases any ownership still held when the loop ends, still on the owning
                // thread.
                if (_acquired)
                {
                    _mutex?.ReleaseMutex();
                }
                _mutex?.Dispose();
            }
        }

        /// <summary>
        /// Queues the action for the owner thread and blocks the caller until it completes. An
        /// exception from the action is rethrown to the caller.
        /// </summary>
        private T Invoke<T>(Func<T> action, bool allowDisposed = false)
        {
            if (!allowDisposed && Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(DedicatedThreadHandle));
            }

            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _commands.Add(() =>
            {
                try
                {
                    completion.TrySetResult(action());
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
            return completion.Task.GetAwaiter().GetResult();
        }
    }
}
