/*
 * The wire rules: rejected requests and responses, and a request that round-trips.
 */
namespace FocusPomodoro.Helper.Tests;

public sealed class ProtocolTests
{
    [Theory]
    [InlineData("[]")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","operation":"status",}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","requestId":"r","operation":"status"}""")]
    [InlineData("""{"protocolVersion":2,"requestId":"r","operation":"status"}""")]
    [InlineData("""{"protocolVersion":1.5,"requestId":"r","operation":"status"}""")]
    [InlineData("""{"protocolVersion":"1","requestId":"r","operation":"status"}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"","operation":"status"}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","operation":"stop"}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","operation":"status","domains":[]}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","operation":"apply","domains":["a",1],"executables":[],"parentProcessId":4}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","operation":"apply","domains":[],"executables":[],"parentProcessId":0}""")]
    public void ParseRequestRejects(string json)
    {
        Assert.Throws<ProtocolException>(() => Protocol.ParseRequest(json));
    }

    [Theory]
    [InlineData("""{"protocolVersion":1,"requestId":"r","success":true,"code":"hosts_failed","details":null}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","success":false,"code":"ok","details":null}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","success":"true","code":"ok","details":null}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","success":true,"code":"ok"}""")]
    [InlineData("""{"protocolVersion":1,"requestId":"r","success":true,"code":"fine","details":null}""")]
    public void ParseResponseRejects(string json)
    {
        Assert.Throws<ProtocolException>(() => Protocol.ParseResponse(json));
    }

    [Fact]
    public void ApplyRequestAndResponseRoundTrip()
    {
        var request = new HelperRequest(1, "r1", HelperOperation.Apply, ["a.example", "a.example"], ["game.exe"], 42);

        HelperRequest parsed = Protocol.ParseRequest(Protocol.SerializeRequest(request));
        HelperResponse response = Protocol.ParseResponse(Protocol.SerializeResponse(
            StandaloneRequestHandler.Failure(request, ResponseCode.UacDenied, "denied")));

        Assert.Equal((1, "r1", HelperOperation.Apply, 42), (parsed.ProtocolVersion, parsed.RequestId, parsed.Operation, parsed.ParentProcessId));
        Assert.Equal(request.Domains, parsed.Domains);
        Assert.Equal(request.Executables, parsed.Executables);
        Assert.Equal((false, ResponseCode.UacDenied, "r1"), (response.Success, response.Code, response.RequestId));
    }
}
