/*
 * Writes a response for the app; false means nothing was written.
 */
namespace FocusPomodoro.Helper;

public interface IHelperResponseWriter
{
    bool TryWrite(HelperResponse response);
}
