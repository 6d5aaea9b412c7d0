/*
 * Converts helper requests and responses to and from their JSON wire form and validates both
 * directions strictly. ParseRequest and ParseResponse load the text into a JsonDocument, copy the
 * top-level properties into an ordinal dictionary that rejects repeats, then read typed fields
 * through RequiredInt32, RequiredString and RequiredStringArray, which throw ProtocolException
 * when a value is missing or has the wrong type. SerializeRequest and SerializeResponse build
 * anonymous camelCase envelopes. The parsers accept the same names and strings, so the operation
 * strings in ParseRequest and SerializeRequest, and the code strings in ParseResponse and
 * CodeText, must be kept in step.
 */
using System.Text.Json;

namespace FocusPomodoro.Helper;

/// <summary>
/// WorkerRequestProcessor turns this exception into an InvalidRequest response that carries its
/// message.
/// </summary>
public sealed class ProtocolException : Exception
{
    public ProtocolException(string message) : base(message)
    {
    }
}

public static class Protocol
{
    public const int CurrentVersion = 1;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static HelperRequest ParseRequest(string json)
    {
        JsonDocument parsed;
        try
        {
            // Parsing is strict: trailing commas and comments make the text invalid. Any
            // JsonException becomes a ProtocolException, so callers handle one exception type.
            parsed = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
            });
        }
        catch (JsonException exception)
        {
            throw new ProtocolException($"Request is not valid JSON: {exception.Message}");
        }

        using JsonDocument document = parsed;
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ProtocolException("Request must be a JSON object.");
        }

        // JsonDocument keeps repeated property names, so the properties are collected here. A
        // second occurrence of a name, compared ordinally, is rejected instead of one value
        // silently winning.
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (!properties.TryAdd(property.Name, property.Value))
            {
                throw new ProtocolException($"Duplicate property '{property.Name}'.");
            }
        }

        // The version is checked first, so a request with a different version fails here even when
        // its other fields are also wrong. A number that isn't a whole Int32, such as 1.5 or
        // 3000000000, is rejected by RequiredInt32.
        int protocolVersion = RequiredInt32(properties, "protocolVersion");
        if (protocolVersion != CurrentVersion)
        {
            throw new ProtocolException("Unsupported protocol version.");
        }

        string requestId = RequiredString(properties, "requestId");
        // Length counts UTF-16 code units: an empty id fails, ids of 1 to 128 units pass, and one
        // of 129 units fails.
        if (requestId.Length is 0 or > 128)
        {
            throw new ProtocolException("requestId must contain 1 to 128 characters.");
        }

        HelperOperation operation = RequiredString(properties, "operation") switch
        {
            "apply" => HelperOperation.Apply,
            "clear" => HelperOperation.Clear,
            "status" => HelperOperation.Status,
            _ => throw new ProtocolException("Unknown operation."),
        };

        // Apply accepts six names and every other operation accepts only the three envelope names.
        // For example, a status request that also sends domains fails here.
        var allowed = operation == HelperOperation.Apply
            ? new HashSet<string>(["protocolVersion", "requestId", "operation", "domains", "executables", "parentProcessId"], StringComparer.Ordinal)
            : new HashSet<string>(["protocolVersion", "requestId", "operation"], StringComparer.Ordinal);
        string? unknown = properties.Keys.FirstOrDefault(name => !allowed.Contains(name));
        if (unknown is not null)
        {
            throw new ProtocolException($"Property '{unknown}' is not allowed for this operation.");
        }

        if (operation != HelperOperation.Apply)
        {
            // Clear and Status carry no lists, so they get empty domain and executable lists.
            return new HelperRequest(protocolVersion, requestId, operation, [], []);
        }

        // Both lists may be empty and keep their order and any repeated entries. Their contents
        // are checked only for being strings.
        IReadOnlyList<string> domains = RequiredStringArray(properties, "domains", allowEmpty: true);
        IReadOnlyList<string> executables = RequiredStringArray(properties, "executables", allowEmpty: true);
        int parentProcessId = RequiredInt32(properties, "parentProcessId");
        // Zero and negative ids are rejected; only the sign is checked here.
        if (parentProcessId <= 0)
        {
            throw new ProtocolException("parentProcessId must be positive.");
        }

        return new HelperRequest(protocolVersion, requestId, operation, domains, executables, parentProcessId);
    }

    /// <summary>
    /// details is typed as object, so System.Text.Json writes it using its runtime type.
    /// </summary>
    public static string SerializeResponse(HelperResponse response)
    {
        var envelope = new
        {
            protocolVersion = response.ProtocolVersion,
            requestId = response.RequestId,
            success = response.Success,
            code = CodeText(response.Code),
            details = response.Details,
        };

        return JsonSerializer.Serialize(envelope, SerializerOptions);
    }

    public static string SerializeRequest(HelperRequest request)
    {
        // An unnamed enum value throws instead of producing a string that ParseRequest would
        // reject.
        string operation = request.Operation switch
        {
            HelperOperation.Apply => "apply",
            HelperOperation.Clear => "clear",
            HelperOperation.Status => "status",
            _ => throw new ArgumentOutOfRangeException(nameof(request)),
        };
        // Only apply carries domains, executables and parentProcessId. This matches the
        // allowed-name sets in ParseRequest, so a serialized request parses back.
        object envelope = request.Operation == HelperOperation.Apply
            ? new
            {
                protocolVersion = request.ProtocolVersion,
                requestId = request.RequestId,
                operation,
                domains = request.Domains,
                executables = request.Executables,
                parentProcessId = request.ParentProcessId,
            }
            : new
            {
                protocolVersion = request.ProtocolVersion,
                requestId = request.RequestId,
                operation,
            };

        return JsonSerializer.Serialize(envelope, SerializerOptions);
    }

    public static HelperResponse ParseResponse(string json)
    {
        JsonDocument parsed;
        try
        {
            parsed = JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            throw new ProtocolException($"Response is not valid JSON: {exception.Message}");
        }

        using JsonDocument document = parsed;
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ProtocolException("Response must be a JSON object.");
        }

        // Each name must be one of the five envelope names and may appear only once.
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var allowed = new HashSet<string>(["protocolVersion", "requestId", "success", "code", "details"], StringComparer.Ordinal);
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (!allowed.Contains(property.Name) || !properties.TryAdd(property.Name, property.Value))
            {
                throw new ProtocolException($"Response property '{property.Name}' is not allowed or is duplicated.");
            }
        }

        int protocolVersion = RequiredInt32(properties, "protocolVersion");
        // Every stored key is an allowed, unique name, so Count equals 5 only when none is
        // missing. For example, a response without details has Count 4 and fails here.
        if (protocolVersion != CurrentVersion || properties.Count != allowed.Count)
        {
            throw new ProtocolException("Response envelope is incomplete or has an unsupported version.");
        }

        string requestId = RequiredString(properties, "requestId");
        // success must be JSON true or false; a string such as "true" fails.
        if (!properties.TryGetValue("success", out JsonElement successElement) || successElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new ProtocolException("Property 'success' must be a boolean.");
        }

        ResponseCode code = RequiredString(properties, "code") switch
        {
            "ok" => ResponseCode.Ok,
            "invalid_request" => ResponseCode.InvalidRequest,
            "already_running" => ResponseCode.AlreadyRunning,
            "hosts_failed" => ResponseCode.HostsFailed,
            "dns_failed" => ResponseCode.DnsFailed,
            "uac_denied" => ResponseCode.UacDenied,
            "internal_error" => ResponseCode.InternalError,
            _ => throw new ProtocolException("Unknown response code."),
        };
        bool success = successElement.GetBoolean();
        // success must be true exactly when code is ok. Success true with hosts_failed, or false
        // with ok, is rejected.
        if (success != (code == ResponseCode.Ok))
        {
            throw new ProtocolException("Response success and code are inconsistent.");
        }
        // details must be present, as the count test ensures, but may be any JSON kind. Clone
        // copies it so it stays usable after the document is disposed when the method returns.
        return new HelperResponse(protocolVersion, requestId, success, code, properties["details"].Clone());
    }

    /// <summary>
    /// Fails when the property is missing, isn't a number, or when its number isn't a whole value
    /// within Int32 range.
    /// </summary>
    private static int RequiredInt32(IReadOnlyDictionary<string, JsonElement> properties, string name)
    {
        if (!properties.TryGetValue(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result))
        {
            throw new ProtocolException($"Property '{name}' must be an integer.");
        }

        return result;
    }

    private static string RequiredString(IReadOnlyDictionary<string, JsonElement> properties, string name)
    {
        if (!properties.TryGetValue(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            throw new ProtocolException($"Property '{name}' must be a string.");
        }

        // GetString cannot return null here because the kind is String.
        return value.GetString()!;
    }

    /// <summary>
    /// Rejects a value that isn't an array and any item that isn't a string, e.g. ["a", 1]. With
    /// allowEmpty false it would also reject [].
    /// </summary>
    private static IReadOnlyList<string> RequiredStringArray(IReadOnlyDictionary<string, JsonElement> properties, string name, bool allowEmpty)
    {
        if (!properties.TryGetValue(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            throw new ProtocolException($"Property '{name}' must be an array.");
        }

        var results = new List<string>();
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                throw new ProtocolException($"Property '{name}' must contain only strings.");
            }

            results.Add(item.GetString()!);
        }

        if (!allowEmpty && results.Count == 0)
        {
            throw new ProtocolException($"Property '{name}' cannot be empty.");
        }

        return results;
    }

    /// <summary>
    /// Inverse of the code switch in ParseResponse; a new ResponseCode needs an entry in both
    /// places.
    /// </summary>
    private static string CodeText(ResponseCode code) => code switch
    {
        ResponseCode.Ok => "ok",
        ResponseCode.InvalidRequest => "invalid_request",
        ResponseCode.AlreadyRunning => "already_running",
        ResponseCode.HostsFailed => "hosts_failed",
        ResponseCode.DnsFailed => "dns_failed",
        ResponseCode.UacDenied => "uac_denied",
        ResponseCode.InternalError => "internal_error",
        _ => throw new ArgumentOutOfRangeException(nameof(code)),
    };
}
