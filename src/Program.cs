/*
 * Entry point: reads one request line, answers it and writes one response line. Apply makes this
 * process the user's worker for the session; status and clear go through
 * NonApplyRequestOrchestrator. Exits with 0 after an ok response and 1 otherwise.
 */
using System.Security.Principal;

namespace FocusPomodoro.Helper;

public static class Program
{
    public static async Task<int> Main()
    {
        string requestJson = Console.In.ReadLine() ?? string.Empty;
        SecurityIdentifier sid = WindowsIdentity.GetCurrent().User!;
        return await RunAsync(
            requestJson,
            Console.Out,
            UserScopedNames.ForSid(sid.Value),
            sid,
            Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts")).ConfigureAwait(false);
    }

    /// <summary>
    /// Joins the parts for one request; Main passes the real names and hosts file.
    /// </summary>
    public static async Task<int> RunAsync(string requestJson, TextWriter output, UserScopedNames names, SecurityIdentifier sid, string hostsPath)
    {
        var writer = new SingleResponseWriter(output);
        var workerLock = new WindowsWorkerLock(names.MutexName, sid);
        var hosts = new HostsFileBlocker(hostsPath);
        var orchestrator = new NonApplyRequestOrchestrator(new NamedPipeWorkerRelay(names.PipeName), workerLock, new StandaloneRequestHandler(hosts));
        var worker = new FocusSessionWorker(workerLock, names, sid, hosts, writer);
        HelperRequest? request = null;
        HelperResponse response;
        try
        {
            response = await WorkerRequestProcessor.ProcessAsync(requestJson, parsed =>
            {
                request = parsed;
                return parsed.Operation == HelperOperation.Apply
                    ? worker.RunAsync(parsed)
                    : orchestrator.HandleAsync(parsed, CancellationToken.None);
            }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            response = StandaloneRequestHandler.Failure(
                request ?? new HelperRequest(Protocol.CurrentVersion, string.Empty, HelperOperation.Status, [], []),
                ResponseCode.InternalError,
                exception.Message);
        }

        writer.TryWrite(response);
        return response.Success ? 0 : 1;
    }
}
