/*
 * Blocks domains in the hosts file and flushes the DNS cache. The block is one "0.0.0.0 <domain>"
 * line per domain between two marker comment lines at the end of the file; writing replaces an
 * earlier block and removing takes it out, keeping every other line as it was. A hosts file I/O
 * failure answers HostsFailed and a failed flush DnsFailed.
 */
using System.Runtime.InteropServices;

namespace FocusPomodoro.Helper;

public sealed class HostsFileBlocker
{
    private const string BeginMarker = "# FocusPomodoro.Helper block begin";
    private const string EndMarker = "# FocusPomodoro.Helper block end";

    private readonly string _path;

    public HostsFileBlocker(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Writes the request's domains and flushes DNS. When the flush fails the block is removed
    /// again, so a failed apply leaves the file as it was.
    /// </summary>
    public HelperResponse Block(HelperRequest request)
    {
        HelperResponse response = Update(request, () => Write(request.Domains));
        if (response.Code == ResponseCode.DnsFailed)
        {
            Write(null);
        }

        return response;
    }

    public HelperResponse Unblock(HelperRequest request) => Update(request, () => Write(null));

    private HelperResponse Update(HelperRequest request, Action change)
    {
        try
        {
            change();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return StandaloneRequestHandler.Failure(request, ResponseCode.HostsFailed, exception.Message);
        }

        return DnsFlushResolverCache()
            ? new HelperResponse(Protocol.CurrentVersion, request.RequestId, true, ResponseCode.Ok, null)
            : StandaloneRequestHandler.Failure(request, ResponseCode.DnsFailed, "The DNS resolver cache could not be flushed.");
    }

    /// <summary>
    /// Rewrites the file without its block and, unless domains is null, with a new block at the end.
    /// </summary>
    private void Write(IReadOnlyList<string>? domains)
    {
        var lines = new List<string>();
        bool inBlock = false;
        foreach (string line in File.ReadAllLines(_path))
        {
            if (line == BeginMarker || line == EndMarker)
            {
                inBlock = line == BeginMarker;
            }
            else if (!inBlock)
            {
                lines.Add(line);
            }
        }

        if (domains is not null)
        {
            lines.Add(BeginMarker);
            lines.AddRange(domains.Select(domain => $"0.0.0.0 {domain}"));
            lines.Add(EndMarker);
        }

        File.WriteAllLines(_path, lines);
    }

    [DllImport("dnsapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DnsFlushResolverCache();
}
