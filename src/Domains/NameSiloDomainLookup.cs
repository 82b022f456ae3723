using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.NameSilo.Api;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Domains;

/// <summary>
/// Reads one NameSilo domain off the account's own record. Ownership rests on this, never on what the caller says.
/// </summary>
internal sealed class NameSiloDomainLookup
{
    private readonly NameSiloClient _client;

    public NameSiloDomainLookup(NameSiloClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    /// <summary>
    /// The account's own record of the domain, or null when NameSilo does not report it for the account.
    /// </summary>
    public async Task<NameSiloDomainInfo?> FindAsync(RegistrarConnection connection, string domain, CancellationToken ct)
    {
        // Any unsuccessful reply, whatever its code, is read as the account not holding the
        // domain.
        var reply = await _client.SendAsync(connection, "getDomainInfo", [new KeyValuePair<string, string>("domain", domain)], ct);
        return reply.IsSuccess ? NameSiloDomainInfo.From(reply.Body) : null;
    }
}
