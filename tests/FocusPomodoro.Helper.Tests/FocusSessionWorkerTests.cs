/*
 * Apply through Program: the worker's session, the requests relayed to it over the pipe, and its
 * ends. The tests share one class, so they run one after another and a worker closing cmd.exe
 * meets only its own test's processes.
 */
using System.Diagnostics;
using System.Text.Json;

namespace FocusPomodoro.Helper.Tests;

public sealed class FocusSessionWorkerTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    private static string Apply(string requestId, int parentProcessId, string executables = "") =>
        $$"""{"protocolVersion":1,"requestId":"{{requestId}}","operation":"apply","domains":["a.example","b.example"],"executables":[{{executables}}],"parentProcessId":{{parentProcessId}}}""";

    /// <summary>
    /// Starts a worker and returns it with the ok it writes while it keeps running.
    /// </summary>
    private static async Task<(Task<int> Worker, HelperResponse Written)> StartWorkerAsync(string requestJson, UserScopedNames names, string hosts)
    {
        var output = new StringWriter();
        Task<int> worker = Task.Run(() => Program.RunAsync(requestJson, output, names, TestHost.Sid, hosts));
        var waited = Stopwatch.StartNew();
        while (!output.ToString().Contains('\n') && waited.Elapsed < Patience)
        {
            await Task.Delay(100);
        }

        Assert.False(worker.IsCompleted);
        return (worker, Protocol.ParseResponse(output.ToString().Trim()));
    }

    [Fact]
    public async Task ApplyBlocksDomainsClosesExecutablesAndAnswersRelayedStatusAndClear()
    {
        string hosts = TestHost.NewHostsFile("127.0.0.1 localhost\n");
        UserScopedNames names = TestHost.NewNames();
        using Process blocked = TestHost.StartCmd();

        var (worker, written) = await StartWorkerAsync(Apply("a1", Environment.ProcessId, "\"CMD.exe\""), names, hosts);

        Assert.Equal((ResponseCode.Ok, "a1"), (written.Code, written.RequestId));
        Assert.Contains("0.0.0.0 a.example", File.ReadAllLines(hosts));
        Assert.Contains("0.0.0.0 b.example", File.ReadAllLines(hosts));
        Assert.True(blocked.WaitForExit(Patience));

        var (_, second) = await TestHost.RunAsync(Apply("a2", Environment.ProcessId), names, hosts);
        Assert.Equal(ResponseCode.AlreadyRunning, second.Code);

        var (_, status) = await TestHost.RunAsync("""{"protocolVersion":1,"requestId":"s1","operation":"status"}""", names, hosts);
        var details = (JsonElement)status.Details!;
        Assert.Equal("s1", status.RequestId);
        Assert.True(details.GetProperty("active").GetBoolean());
        Assert.Equal("b.example", details.GetProperty("domains")[1].GetString());
        Assert.Equal("CMD.exe", details.GetProperty("executables")[0].GetString());

        var (clearExit, clear) = await TestHost.RunAsync("""{"protocolVersion":1,"requestId":"c1","operation":"clear"}""", names, hosts);
        Assert.Equal((0, ResponseCode.Ok), (clearExit, clear.Code));
        Assert.Equal(0, await worker.WaitAsync(Patience));
        Assert.Equal(["127.0.0.1 localhost"], File.ReadAllLines(hosts));
    }

    [Fact]
    public async Task ParentExitEndsSessionAndFreesLock()
    {
        string hosts = TestHost.NewHostsFile("127.0.0.1 localhost\n");
        UserScopedNames names = TestHost.NewNames();
        using Process parent = TestHost.StartCmd();

        var (worker, written) = await StartWorkerAsync(Apply("p1", parent.Id), names, hosts);
        Assert.Equal(ResponseCode.Ok, written.Code);
        parent.Kill();

        Assert.Equal(0, await worker.WaitAsync(Patience));
        Assert.Equal(["127.0.0.1 localhost"], File.ReadAllLines(hosts));
        using IWorkerLease? lease = new WindowsWorkerLock(names.MutexName, TestHost.Sid).TryAcquire();
        Assert.NotNull(lease);
    }

    [Fact]
    public async Task ParentNotRunningIsInvalidAndLeavesHostsUntouched()
    {
        string hosts = TestHost.NewHostsFile("127.0.0.1 localhost\n");
        int exitedId;
        using (Process exited = TestHost.StartCmd("/c exit"))
        {
            exited.WaitForExit();
            exitedId = exited.Id;
        }

        var (exitCode, response) = await TestHost.RunAsync(Apply("n1", exitedId), TestHost.NewNames(), hosts);

        Assert.Equal((1, ResponseCode.InvalidRequest, "n1"), (exitCode, response.Code, response.RequestId));
        Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(hosts));
    }
}
