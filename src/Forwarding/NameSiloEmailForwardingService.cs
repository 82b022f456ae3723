using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.NameSilo.Api;
using Renrelia.Hostpanel.Plugins.NameSilo.Domains;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Forwarding;

/// <summary>
/// Runs the NameSilo email-forwarding operations. Ownership is proven from NameSilo itself by reading the account's own domain
/// record, so the verdict never rests on the caller alone.
/// </summary>
internal sealed class NameSiloEmailForwardingService
{
    private readonly NameSiloClient _client;
    private readonly NameSiloDomainLookup _lookup;
    private readonly ILogger _logger;

    public NameSiloEmailForwardingService(NameSiloClient client, NameSiloDomainLookup lookup, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(lookup);
        ArgumentNullException.ThrowIfNull(logger);

        _client = client;
        _lookup = lookup;
        _logger = logger;
    }

    /// <summary>
    /// Switches email forwarding on or off. A domain the account does not manage is reported as not found; for one it manages,
    /// switching is refused as not supported.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> SetEmailForwardingAsync(
        RegistrarFlagContext context,
        CancellationToken ct)
    {
        // The lookup runs even though a managed domain always gets not supported, so that a domain
        // the account does not hold is reported as not found instead.
        string? domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null || await _lookup.FindAsync(context.Connection, domain, ct) is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        return OperationResult<RegistrarRefusalReason>.NotSupported();
    }

    /// <summary>
    /// Creates the domain's forwarding rule, or updates it, to forward the source address to the destination. The rules are always
    /// read first, so a rule that already forwards only to the destination is reported as already done without contacting
    /// NameSilo again. A failed reply is refused.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> SetRuleAsync(
        RegistrarEmailForwardingRuleContext context,
        CancellationToken ct)
    {
        string? domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        // A source on another domain, or a destination that is not a plain mailbox, is refused
        // before NameSilo is contacted.
        string? local = NameSiloForwardingAddress.LocalPart(context.Rule.Source, domain);
        string? destination = NameSiloForwardingAddress.Destination(context.Rule.Destination);
        if (local is null || destination is null)
        {
            return Refused();
        }

        // When the listing fails, its answer is passed on as it stands: not found for a domain the
        // account does not hold, otherwise refused.
        var current = await ListAsync(context.Connection, domain, ct);
        if (current.Rules is not { } rules)
        {
            return current.Answer;
        }

        // Only a rule with exactly one destination, equal to the new one apart from case, counts
        // as done. A rule with several destinations, or with a different one, still goes on to the
        // call.
        if (rules.TryGetValue(local, out var existing) && existing is [var recorded]
            && string.Equals(recorded, destination, StringComparison.OrdinalIgnoreCase))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        var reply = await _client.SendAsync(
            context.Connection,
            "configureEmailForward",
            [
                new KeyValuePair<string, string>("domain", domain),
                new KeyValuePair<string, string>("email", local),
                new KeyValuePair<string, string>("forward1", destination),
            ],
            ct);

        return Answer("configureEmailForward", reply);
    }

    /// <summary>
    /// Removes the domain's forwarding rule. A rule that does not exist is reported as already done rather than asked to be
    /// removed again.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> DeleteRuleAsync(
        RegistrarEmailForwardingRemovalContext context,
        CancellationToken ct)
    {
        string? domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        string? local = NameSiloForwardingAddress.LocalPart(context.Source, domain);
        if (local is null)
        {
            return Refused();
        }

        var current = await ListAsync(context.Connection, domain, ct);
        if (current.Rules is not { } rules)
        {
            return current.Answer;
        }

        if (!rules.ContainsKey(local))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        var reply = await _client.SendAsync(
            context.Connection,
            "deleteEmailForward",
            [
                new KeyValuePair<string, string>("domain", domain),
                new KeyValuePair<string, string>("email", local),
            ],
            ct);

        return Answer("deleteEmailForward", reply);
    }

    /// <summary>
    /// Lists the domain's forwarding rules, keyed by source local part.
    /// <para>
    /// When the listing is refused, the account's own domain record decides between a domain it does not manage (not found) and
    /// a plain refusal.
    /// </para>
    /// </summary>
    private async Task<(IReadOnlyDictionary<string, IReadOnlyList<string>>? Rules, OperationResult<RegistrarRefusalReason> Answer)>
        ListAsync(RegistrarConnection connection, string domain, CancellationToken ct)
    {
        var reply = await _client.SendAsync(connection, "listEmailForwards", [new KeyValuePair<string, string>("domain", domain)], ct);
        if (!reply.IsSuccess)
        {
            _logger.LogWarning("NameSilo {Operation} refused with code {Code}", "listEmailForwards", reply.Code);

            // The second call is made only when the listing is refused. It tells a domain the
            // account does not hold apart from a plain refusal.
            var owned = await _lookup.FindAsync(connection, domain, ct);
            return (null, owned is null ? OperationResult<RegistrarRefusalReason>.NotFound() : Refused());
        }

        // An ordinal comparer is enough because every key has been lower-cased by LocalPart.
        // Entries on another domain or with an invalid local part are dropped. If two entries
        // share a local part, the later one wins.
        var rules = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var entry in NameSiloJson.Items(reply.Body, "addresses"))
        {
            if (NameSiloForwardingAddress.LocalPart(NameSiloJson.Text(entry, "email"), domain) is { } source)
            {
                rules[source] = NameSiloJson.Texts(entry, "forwards_to");
            }
        }

        // Callers read Answer only when Rules is null, so this Done value is never returned.
        return (rules, OperationResult<RegistrarRefusalReason>.Done());
    }

    /// <summary>
    /// Reads a call's answer from its reply: a successful reply is done, any other is logged and refused.
    /// </summary>
    private OperationResult<RegistrarRefusalReason> Answer(string operation, NameSiloReply reply)
    {
        if (reply.IsSuccess)
        {
            return OperationResult<RegistrarRefusalReason>.Done();
        }

        _logger.LogWarning("NameSilo {Operation} refused with code {Code}", operation, reply.Code);
        return Refused();
    }

    /// <summary>
    /// Every refusal from this service carries the same reason, whatever code NameSilo sent.
    /// </summary>
    private static OperationResult<RegistrarRefusalReason> Refused() =>
        OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.RejectedByProvider);
}
