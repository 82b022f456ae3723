using System.Net.Http;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.NameSilo.Configuration;
using Renrelia.Hostpanel.Plugins.NameSilo.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Api;

/// <summary>Talks to the NameSilo HTTP API over the SDK's governed HTTP path.</summary>
/// <remarks>Each request is one HTTPS <c>GET</c> to an operation under the endpoint's path: the API version, the response format, and the account API key are the leading query parameters, and the operation's own parameters follow. The answer is one JSON document whose <c>reply</c> object carries a numeric <c>code</c>.
/// <para>The account API key is carried in the request query string because NameSilo authenticates no other way. The errors and log lines this type writes name only the operation, its HTTP status, or its outcome code, so the key and the request URI it travels in are never reported.</para></remarks>
internal sealed class NameSiloClient
{
    /// <summary>A query parameter NameSilo reads the API version from.</summary>
    private const string VersionParameter = "version";

    /// <summary>A query parameter NameSilo reads the response format from.</summary>
    private const string TypeParameter = "type";

    /// <summary>A query parameter NameSilo reads the account API key from.</summary>
    private const string KeyParameter = "key";

    /// <summary>The reply document member each response carries.</summary>
    private const string ReplyMember = "reply";

    /// <summary>The reply member carrying the outcome code.</summary>
    private const string CodeMember = "code";

    private readonly IPanelTransport _transport;
    private readonly PluginHttp _http;
    private readonly NameSiloClientOptions _options;
    private readonly ILogger _logger;

    /// <summary>Creates the client.</summary>
    /// <param name="transport">The panel transport that owns the account's connection.</param>
    /// <param name="http">The plugin's governed HTTP send.</param>
    /// <param name="options">The service address and timeout to send requests under.</param>
    /// <param name="logger">The diagnostics sink.</param>
    public NameSiloClient(IPanelTransport transport, PluginHttp http, NameSiloClientOptions options, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _transport = transport;
        _http = http;
        _options = options;
        _logger = logger;
    }

    /// <summary>Whether a connection has the account API key a request can be made with.</summary>
    public bool IsConfigured(RegistrarConnection connection)
        => NameSiloEndpoint.Resolve(connection, _options.LiveBaseAddress) is not null;

    /// <summary>Sends one operation on the account and returns the reply document the API answered with.</summary>
    /// <returns>The outcome code with the reply document that carried it, which may itself be a refusal. The code is not interpreted here because only the caller knows what it means for its own operation.</returns>
    /// <param name="connection">The account connection to send the request under.</param>
    /// <param name="operation">The API operation, without the version or format — <c>domainInfo</c>, not <c>/api/domainInfo?version=1</c>.</param>
    /// <param name="parameters">The operation's own parameters; empty is a list with nothing in it.</param>
    /// <param name="ct">Propagates cancellation.</param>
    /// <exception cref="InvalidOperationException">The connection has no API key.</exception>
    /// <exception cref="NameSiloApiException">The account answered with a status that is not a success status, or not with a NameSilo reply document.</exception>
    public async Task<NameSiloReply> SendAsync(
        RegistrarConnection connection,
        string operation,
        IReadOnlyList<KeyValuePair<string, string>> parameters,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentNullException.ThrowIfNull(parameters);

        // Resolve returns null for a blank key or a rejected test-mode address. The throw happens
        // before any URI holding the key is built.
        Uri baseAddress = NameSiloEndpoint.Resolve(connection, _options.LiveBaseAddress)
            ?? throw new InvalidOperationException("The NameSilo connection is not configured.");
        // Resolve already refused a blank key, so the fallback only satisfies the non-nullable
        // parameter.
        Uri address = BuildAddress(baseAddress, operation, connection.ApiKey ?? string.Empty, parameters);

        HttpClient client = _transport.CreateClient();
        using HttpRequestMessage request = new(HttpMethod.Get, address);

        // The final URL is checked against the address that was called, which keeps the account's key in the
        // request query string on the NameSilo origin.
        using HttpResponseMessage response =
            await _http.SendAsync(client, request, _options.RequestTimeout, ct).ConfigureAwait(false);
        PluginHttp.EnsureFinalHost(response, address);

        if (!response.IsSuccessStatusCode)
        {
            // Only the status number is logged, never the URI, which holds the key.
            _logger.LogWarning(
                "NameSilo {Operation} answered HTTP status {Status}", operation, (int)response.StatusCode);
            throw new NameSiloApiException(
                NameSiloFault.UnexpectedStatus, "The NameSilo API answered with an unexpected HTTP status.");
        }

        // The body is read only after a success status, and is capped at MaxReplyBytes (4 MiB) and
        // the request timeout.
        byte[] body = await _http.ReadBoundedAsync(
            response, NameSiloDefaults.MaxReplyBytes, _options.RequestTimeout, ct).ConfigureAwait(false);
        NameSiloReply reply = Parse(body);

        _logger.LogDebug("NameSilo {Operation} answered code {Code}", operation, reply.Code);
        return reply;
    }

    /// <summary>
    /// Version, type and key always lead, followed by the operation's parameters in the given
    /// order. Every name and value is escaped, so a value containing &amp; or = cannot add a
    /// parameter. Example: contactList with contact_id 42 becomes
    /// contactList?version=1&amp;type=json&amp;key=…&amp;contact_id=42.
    /// </summary>
    private static Uri BuildAddress(
        Uri baseAddress, string operation, string apiKey, IReadOnlyList<KeyValuePair<string, string>> parameters)
    {
        StringBuilder query = new();
        Append(query, VersionParameter, NameSiloDefaults.ApiVersion);
        Append(query, TypeParameter, NameSiloDefaults.ResponseType);
        Append(query, KeyParameter, apiKey);
        foreach ((string name, string value) in parameters)
        {
            Append(query, name, value);
        }

        // The operation resolves relative to the base, so the base has to end in '/' for it to be
        // appended rather than replace the last path segment. Escaping keeps a '/' or '?' in the
        // operation from changing the path.
        return new Uri(baseAddress, Uri.EscapeDataString(operation) + "?" + query);
    }

    private static void Append(StringBuilder query, string name, string value)
    {
        // Separators go only between pairs, so the query never starts with '&'.
        if (query.Length > 0)
        {
            query.Append('&');
        }

        query.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
    }

    /// <summary>Reads the reply document of a body that is NameSilo's answer.</summary>
    private static NameSiloReply Parse(byte[] body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            // The reply must be an object carrying an integer code. A code sent as the string
            // "300" is accepted too, since Integer reads text.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(ReplyMember, out JsonElement reply)
                && NameSiloJson.Integer(reply, CodeMember) is int code)
            {
                // Clone is required because the document is disposed at the end of the using.
                // Without it the returned element would point into freed memory.
                return new NameSiloReply(code, reply.Clone());
            }
        }
        catch (JsonException)
        {
            // Reported below without the offending document.
        }

        // Reached both for invalid JSON and for valid JSON without reply or code. Both report
        // MalformedReply.
        throw new NameSiloApiException(
            NameSiloFault.MalformedReply, "The NameSilo API answered with a body that is not a NameSilo reply.");
    }
}
