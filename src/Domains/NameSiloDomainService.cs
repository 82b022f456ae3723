/*
 * Carries out registrar requests for one domain against the NameSilo API: nameservers, transfer
 * lock, auto-renewal, WHOIS privacy, outgoing transfer and WHOIS lookup. Each public method first
 * normalises the domain name and answers NotFound when it is unusable. It then sends one or more
 * operations through the shared client and maps the reply to Done, AlreadyDone, NotFound or
 * Refused. Lock and auto-renewal go through ToggleAsync, which reads a specific reply code as
 * "already in that state", while nameservers and privacy read the current state from the lookup
 * before sending anything.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.NameSilo.Api;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Domains;

/// <summary>Runs the domain operations NameSilo backs with its API.</summary>
internal sealed class NameSiloDomainService
{
    /// <summary>
    /// Compared case-insensitively with the "registered" field of a whoisInfo reply; any other
    /// value, including a missing field, makes GetWhoisAsync answer NotFound.
    /// </summary>
    private const string RegisteredValue = "yes";

    private readonly NameSiloClient _client;
    private readonly NameSiloDomainLookup _lookup;
    private readonly ILogger _logger;

    /// <summary>
    /// All three dependencies are required and are shared by every operation the service runs.
    /// </summary>
    public NameSiloDomainService(NameSiloClient client, NameSiloDomainLookup lookup, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(lookup);
        ArgumentNullException.ThrowIfNull(logger);
        _client = client;
        _lookup = lookup;
        _logger = logger;
    }
    
    /// <summary>Replaces the domain's nameservers. They must all be set in one call.</summary>
    public async Task<OperationResult<RegistrarRefusalReason>> SetNameserversAsync(
        RegistrarNameserversContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        // Normalize lower-cases and drops repeats before counting, so ["NS1.x.com", "ns1.x.com"]
        // collapses to one host, falls under the minimum of two, and the request is refused as
        // InvalidParams without contacting NameSilo.
        var nameservers = NameSiloNameservers.Normalize(context.Nameservers);
        if (nameservers is null)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidParams);
        }

        // Reading the current state first lets an unchanged set return AlreadyDone without a
        // write, and a domain the lookup cannot find becomes NotFound rather than an API refusal.
        var current = await _lookup.FindAsync(context.Connection, domain, ct);
        if (current is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        // SameSet ignores order, so a stored [a, b] against a requested [b, a] counts as already
        // done.
        if (NameSiloNameservers.SameSet(current.Nameservers, nameservers))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // The domain goes first, then ns1 to nsN from ToParameters, numbered from 1 in list order
        // with no gap, so the whole set replaces the old one in a single call.
        var parameters = new List<KeyValuePair<string, string>> { new("domain", domain) };
        parameters.AddRange(NameSiloNameservers.ToParameters(nameservers));

        var reply = await _client.SendAsync(
            context.Connection, "changeNameServers", parameters, ct);
        if (reply.IsSuccess)
        {
            return OperationResult<RegistrarRefusalReason>.Done();
        }

        LogRefusal("changeNameServers", reply.Code);
        // Any non-success reply code is logged and mapped to InvalidParams here, whatever the code
        // was.
        return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidParams);
    }

    /// <summary>Locks or unlocks the domain against unauthorised transfer.</summary>
    public Task<OperationResult<RegistrarRefusalReason>> SetRegistrarLockAsync(
        RegistrarFlagContext context, CancellationToken ct)
    {
        // The reply code is the one that ToggleAsync reads as "already in that state" for this
        // operation.
        return context.Enabled
            ? ToggleAsync(context, "domainLock", NameSiloReplyCodes.AlreadyLocked, ct)
            : ToggleAsync(context, "domainUnlock", NameSiloReplyCodes.AlreadyUnlocked, ct);
    }

    /// <summary>Lets NameSilo renew the domain from the account balance when it nears expiry.</summary>
    public Task<OperationResult<RegistrarRefusalReason>> SetAutoRenewAsync(
        RegistrarFlagContext context, CancellationToken ct)
    {
        return context.Enabled
            ? ToggleAsync(context, "addAutoRenewal", NameSiloReplyCodes.AutoRenewAlreadyOn, ct)
            : ToggleAsync(context, "removeAutoRenewal", NameSiloReplyCodes.AutoRenewAlreadyOff, ct);
    }

    /// <summary>
    /// Unlike lock and auto-renewal, privacy compares the stored Private flag before sending, so a
    /// repeated request returns AlreadyDone with no write call.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> SetWhoisPrivacyAsync(
        RegistrarFlagContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        var current = await _lookup.FindAsync(context.Connection, domain, ct);
        if (current is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        if (current.Private == context.Enabled)
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        var operation = context.Enabled ? "addPrivacy" : "removePrivacy";
        var reply = await _client.SendAsync(context.Connection, operation,
            new[] { new KeyValuePair<string, string>("domain", domain) }, ct);

        if (reply.IsSuccess)
        {
            return OperationResult<RegistrarRefusalReason>.Done();
        }

        LogRefusal(operation, reply.Code);
        // A failed privacy change is reported as RegistrarOrLocked without the follow-up lookup
        // ToggleAsync makes.
        return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.RegistrarOrLocked);
    }

    /// <summary>
    /// Releases the transfer lock and asks NameSilo to release the code for an outgoing transfer.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> InitiateOutgoingTransferAsync(
        RegistrarDomainContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        // Unlocking goes through ToggleAsync so an already unlocked domain still counts as
        // success; a NotFound or Refused outcome is returned unchanged and the code is never
        // requested.
        var unlocked = await ToggleAsync(
            new RegistrarFlagContext(context.Connection, context.Domain, Enabled: false),
            "domainUnlock", NameSiloReplyCodes.AlreadyUnlocked, ct);
        if (unlocked.Outcome is not (PanelOperationOutcome.Completed or PanelOperationOutcome.AlreadyDone))
        {
            return unlocked;
        }

        // Success here only means NameSilo accepted the request; the reply body is not read for a
        // code.
        var reply = await _client.SendAsync(context.Connection, "retrieveAuthCode",
            new[] { new KeyValuePair<string, string>("domain", domain) }, ct);

        if (reply.IsSuccess)
        {
            return OperationResult<RegistrarRefusalReason>.Done();
        }

        LogRefusal("retrieveAuthCode", reply.Code);
        return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.AuthCodeUnavailable);
    }

    /// <summary>
    /// Reads the WHOIS registration dates.
    /// </summary>
    public async Task<ValueResult<RegistrarWhois, RegistrarRefusalReason>> GetWhoisAsync(
        RegistrarWhoisContext context, CancellationToken ct)
    {
        // WHOIS works from the bare domain name in the context rather than a domain record, so it
        // can be asked about a name the account may not hold.
        var domain = NameSiloDomainName.Normalize(context.DomainName);
        if (domain is null)
        {
            return ValueResult<RegistrarWhois, RegistrarRefusalReason>.NotFound();
        }

        var reply = await _client.SendAsync(context.Connection, "whoisInfo",
            new[] { new KeyValuePair<string, string>("domain", domain) }, ct);
        if (!reply.IsSuccess)
        {
            LogRefusal("whoisInfo", reply.Code);
            return ValueResult<RegistrarWhois, RegistrarRefusalReason>.Refused(
                RegistrarRefusalReason.RegistrarOrLocked);
        }

        // A domain WHOIS has no record of is reported as not found, not as an error.
        if (!string.Equals(NameSiloJson.Text(reply.Body, "registered"), RegisteredValue,
                StringComparison.OrdinalIgnoreCase))
        {
            return ValueResult<RegistrarWhois, RegistrarRefusalReason>.NotFound();
        }

        // Both dates must parse; a reply missing either one is treated as NotFound rather than as
        // a refusal.
        var createdDate = NameSiloJson.Date(reply.Body, "created");
        var expiryDate = NameSiloJson.Date(reply.Body, "expires");
        if (createdDate is null || expiryDate is null)
        {
            return ValueResult<RegistrarWhois, RegistrarRefusalReason>.NotFound();
        }

        // Registrar falls back to an empty string, and Status is always empty because this reply
        // is not read for a status.
        return ValueResult<RegistrarWhois, RegistrarRefusalReason>.Done(new RegistrarWhois(
            Registrar: NameSiloJson.Text(reply.Body, "registrar") ?? string.Empty,
            Status: string.Empty,
            CreatedDate: createdDate.Value,
            ExpiryDate: expiryDate.Value));
    }

    /// <summary>
    /// Sends one domain operation and reads the reply in order: success is Done, then the given
    /// alreadyCode is AlreadyDone. For example, domainLock answered with
    /// NameSiloReplyCodes.AlreadyLocked yields AlreadyDone.
    /// </summary>
    private async Task<OperationResult<RegistrarRefusalReason>> ToggleAsync(
        RegistrarFlagContext context, string operation, int alreadyCode, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        var reply = await _client.SendAsync(context.Connection, operation,
            new[] { new KeyValuePair<string, string>("domain", domain) }, ct);
        if (reply.IsSuccess)
        {
            return OperationResult<RegistrarRefusalReason>.Done();
        }
        if (reply.Code == alreadyCode)
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // Any other code triggers a lookup that tells a missing domain (NotFound) apart from a
        // refusal (RegistrarOrLocked), so the second request is made only on failure.
        LogRefusal(operation, reply.Code);

        // The domain is gone, which is decided rather than temporary.
        return await _lookup.FindAsync(context.Connection, domain, ct) is null
            ? OperationResult<RegistrarRefusalReason>.NotFound()
            : OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.RegistrarOrLocked);
    }

    /// <summary>
    /// Writes a warning with the operation and reply code as structured fields, the only trace a
    /// refusal leaves since the returned results carry no code.
    /// </summary>
    private void LogRefusal(string operation, int code)
    {
        _logger.LogWarning("NameSilo {Operation} refused with code {Code}", operation, code);
    }
}
