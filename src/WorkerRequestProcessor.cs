/*
 * Parses a request and passes it to the handler. Any ProtocolException, whether from parsing or
 * from the handler, becomes an InvalidRequest failure with an empty requestId. Other exceptions
 * propagate to the caller.
 */
namespace FocusPomodoro.Helper;

public static class WorkerRequestProcessor
{
    public static async Task<HelperResponse> ProcessAsync(
        string requestJson,
        Func<HelperRequest, Task<HelperResponse>> handler)
    {
        try
        {
            return await handler(Protocol.ParseRequest(requestJson)).ConfigureAwait(false);
        }
        catch (ProtocolException exception)
        {
            return StandaloneRequestHandler.Failure(
                new HelperRequest(Protocol.CurrentVersion, string.Empty, HelperOperation.Status, [], []),
                ResponseCode.InvalidRequest,
                exception.Message);
        }
    }
}
