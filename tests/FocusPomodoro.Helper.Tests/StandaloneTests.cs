/*
 * Status and clear with no worker running, and a request that does not parse, through Program.
 */
using System.Text.Json;

namespace FocusPomodoro.Helper.Tests;

public sealed class StandaloneTests
{
    [Fact]
    public async Task StatusWithoutWorkerReportsInactiveSession()
    {
        var (exitCode, response) = await TestHost.RunAsync(
            """{"protocolVersion":1,"requestId":"s1","operation":"status"}""", TestHost.NewNames(), TestHost.NewHostsFile(""));

        Assert.Equal(0, exitCode);
        Assert.Equal(ResponseCode.Ok, response.Code);
        Assert.Equal("s1", response.RequestId);
        var details = (JsonElement)response.Details!;
        Assert.False(details.GetProperty("active").GetBoolean());
        Assert.Equal(0, details.GetProperty("domains").GetArrayLength());
        Assert.Equal(0, details.GetProperty("executables").GetArrayLength());
    }

    [Fact]
    public async Task ClearWithoutWorkerRemovesLeftoverBlockAndKeepsOtherLines()
    {
        string hosts = TestHost.NewHostsFile(
            "127.0.0.1 localhost\n# FocusPomodoro.Helper block begin\n0.0.0.0 a.example\n# FocusPomodoro.Helper block end\n::1 localhost\n");

        var (exitCode, response) = await TestHost.RunAsync(
            """{"protocolVersion":1,"requestId":"c1","operation":"clear"}""", TestHost.NewNames(), hosts);

        Assert.Equal(0, exitCode);
        Assert.Equal(ResponseCode.Ok, response.Code);
        Assert.Equal(["127.0.0.1 localhost", "::1 localhost"], File.ReadAllLines(hosts));
    }

    [Fact]
    public async Task ClearWithUnreadableHostsFileFailsWithHostsFailed()
    {
        string missing = Path.Combine(Path.GetTempPath(), $"missing-{Guid.NewGuid():N}", "hosts");

        var (exitCode, response) = await TestHost.RunAsync(
            """{"protocolVersion":1,"requestId":"c2","operation":"clear"}""", TestHost.NewNames(), missing);

        Assert.Equal(1, exitCode);
        Assert.Equal(ResponseCode.HostsFailed, response.Code);
        Assert.Equal("c2", response.RequestId);
    }

    [Fact]
    public async Task MalformedRequestIsInvalidWithEmptyRequestId()
    {
        var (exitCode, response) = await TestHost.RunAsync("{", TestHost.NewNames(), TestHost.NewHostsFile(""));

        Assert.Equal(1, exitCode);
        Assert.Equal(ResponseCode.InvalidRequest, response.Code);
        Assert.Equal(string.Empty, response.RequestId);
    }
}
