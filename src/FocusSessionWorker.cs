/*
 * Runs a focus session for apply. It takes the worker lock, checks that the parent process runs,
 * blocks the domains and flushes DNS, and writes ok at once so the app has its answer. Until a
 * relayed clear or the parent's exit ends the session, it closes the listed executables about
 * every second and serves status and clear over the user's pipe, one client at a time. At the end
 * the block is removed and the lease disposed.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;

namespace FocusPomodoro.Helper;

public sealed class FocusSessionWorker
{
    private readonly IWorkerLock _workerLock;
    private readonly UserScopedNames _names;
    private readonly SecurityIdentifier _userSid;
    private readonly HostsFileBlocker _hosts;
    private readonly IHelperResponseWriter _writer;

    public FocusSessionWorker(IWorkerLock workerLock, UserScopedNames names, SecurityIdentifier userSid, HostsFileBlocker hosts, IHelperResponseWriter writer)
    {
        _workerLock = workerLock;
        _names = names;
        _userSid = userSid;
        _hosts = hosts;
        _writer = writer;
    }

    /// <summary>
    /// Returns a failure without writing it, or, after the session has ended, the ok that was
    /// written when it began.
    /// </summary>
    public async Task<HelperResponse> RunAsync(HelperRequest request)
    {
        using IWorkerLease? lease = _workerLock.TryAcquire();
        if (lease is null)
        {
            return AlreadyRunning(request);
        }

        Process parent;
        try
        {
            parent = Process.GetProcessById(request.ParentProcessId);
        }
        catch (ArgumentException)
        {
            return StandaloneRequestHandler.Failure(request, ResponseCode.InvalidRequest, "The parent process is not running.");
        }

        using (parent)
        using (var sessionEnd = new CancellationTokenSource())
        {
            HelperResponse applied = _hosts.Block(request);
            if (!applied.Success)
            {
                return applied;
            }

            Task closing = CloseExecutablesAsync(request.Executables, sessionEnd.Token);
            _writer.TryWrite(applied);
            Task<bool> cleared = ServeAsync(request, sessionEnd.Token);
            Task parentExited = parent.WaitForExitAsync(sessionEnd.Token);
            if (await Task.WhenAny(cleared, parentExited).ConfigureAwait(false) == parentExited)
            {
                _hosts.Unblock(request);
            }

            sessionEnd.Cancel();
            await Task.WhenAll(closing, cleared).ConfigureAwait(false);
            return applied;
        }
    }

    private static async Task CloseExecutablesAsync(IReadOnlyList<string> executables, CancellationToken cancellationToken)
    {
        string[] names = executables
            .Select(name => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name)
            .ToArray();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            do
            {
                foreach (Process process in names.SelectMany(Process.GetProcessesByName))
                {
                    using (process)
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (InvalidOperationException)
                        {
                            // The process has already exited.
                        }
                    }
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Answers relayed requests until a clear, then returns true; returns false when the session
    /// ends otherwise. A client that goes away mid-request does not end the session.
    /// </summary>
    private async Task<bool> ServeAsync(HelperRequest session, CancellationToken cancellationToken)
    {
        using NamedPipeServerStream server = NamedPipeServerStreamAcl.Create(
            _names.PipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            WindowsSecurityPolicy.CreatePipeSecurity(_userSid));
        try
        {
            while (true)
            {
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                bool clear = false;
                try
                {
                    using var reader = new StreamReader(server, leaveOpen: true);
                    using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
                    string line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) ?? string.Empty;
                    HelperResponse response = await WorkerRequestProcessor.ProcessAsync(line, relayed =>
                    {
                        clear = relayed.Operation == HelperOperation.Clear;
                        return Task.FromResult(Answer(relayed, session));
                    }).ConfigureAwait(false);
                    await writer.WriteLineAsync(Protocol.SerializeResponse(response).AsMemory(), cancellationToken).ConfigureAwait(false);
                    server.WaitForPipeDrain();
                }
                catch (IOException)
                {
                }

                server.Disconnect();
                if (clear)
                {
                    return true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private HelperResponse Answer(HelperRequest relayed, HelperRequest session) => relayed.Operation switch
    {
        HelperOperation.Status => new HelperResponse(
            Protocol.CurrentVersion,
            relayed.RequestId,
            true,
            ResponseCode.Ok,
            new { active = true, domains = session.Domains, executables = session.Executables }),
        HelperOperation.Clear => _hosts.Unblock(relayed),
        _ => AlreadyRunning(relayed),
    };

    private static HelperResponse AlreadyRunning(HelperRequest request) =>
        StandaloneRequestHandler.Failure(request, ResponseCode.AlreadyRunning, "A focus session is already running.");
}
