/*
 * Writes at most one serialized response line. The lock serializes concurrent TryWrite calls, so
 * only the first succeeds and later ones return false without writing. If WriteLine throws, the
 * flag stays unset and a later call may write.
 */
namespace FocusPomodoro.Helper;

public sealed class SingleResponseWriter : IHelperResponseWriter
{
    private readonly TextWriter _output;
    private readonly object _sync = new();
    private bool _written;

    public SingleResponseWriter(TextWriter output)
    {
        _output = output;
    }

    public bool TryWrite(HelperResponse response)
    {
        lock (_sync)
        {
            if (_written)
            {
                return false;
            }

            _output.WriteLine(Protocol.SerializeResponse(response));
            _written = true;
            return true;
        }
    }
}
