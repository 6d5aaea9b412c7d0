/*
 * Runs Program's joining with a test's own names and hosts file, and starts the Windows processes
 * that the worker tests watch or close.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace FocusPomodoro.Helper.Tests;

internal static class TestHost
{
    public static readonly SecurityIdentifier Sid = WindowsIdentity.GetCurrent().User!;

    public static UserScopedNames NewNames() => UserScopedNames.ForSid($"{Sid.Value}-test{Guid.NewGuid():N}");

    public static string NewHostsFile(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    public static async Task<(int ExitCode, HelperResponse Response)> RunAsync(string requestJson, UserScopedNames names, string hostsPath)
    {
        var output = new StringWriter();
        int exitCode = await Program.RunAsync(requestJson, output, names, Sid, hostsPath);
        return (exitCode, Protocol.ParseResponse(output.ToString().Trim()));
    }

    /// <summary>
    /// A cmd.exe that waits for commands on its standard input until it is closed or killed.
    /// </summary>
    public static Process StartCmd(string arguments = "")
    {
        return Process.Start(new ProcessStartInfo("cmd.exe", arguments) { RedirectStandardInput = true, UseShellExecute = false })!;
    }
}
