using Hostpanel.Sdk.Plugins.Registrar;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Api;

/// <summary>Resolves the service a connection sends requests to.</summary>
internal static class NameSiloEndpoint
{
    /// <summary>Picks the address for a connection, or <c>null</c> when the connection has no API key to send.</summary>
    /// <remarks>Outside test mode the live address is used as-is. In test mode the connection's API address is used, and only when it is an absolute HTTPS address with no credentials, query, or fragment; otherwise the connection is treated as not configured.</remarks>
    /// <param name="connection">The account connection.</param>
    /// <param name="liveBaseAddress">NameSilo's live service address.</param>
    public static Uri? Resolve(RegistrarConnection connection, Uri liveBaseAddress)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(liveBaseAddress);

        // A blank key makes the connection unconfigured in either mode.
        if (string.IsNullOrWhiteSpace(connection.ApiKey))
        {
            return null;
        }

        // ApiUrl is read only in test mode, so a saved address never redirects live requests.
        return connection.TestMode ? SandboxAddress(connection.ApiUrl) : liveBaseAddress;
    }

    /// <summary>Reads an absolute HTTPS address with no credentials or query or fragment, ending in the service path a request is appended to.</summary>
    private static Uri? SandboxAddress(string? apiUrl)
    {
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return null;
        }

        if (!uri.AbsoluteUri.EndsWith('/'))
        {
            // The operation name is the last segment of the path, so the parent directory the request is built
            // from has to end with its own separator.
            return new Uri(uri.AbsoluteUri + "/", UriKind.Absolute);
        }

        return uri;
    }
}
