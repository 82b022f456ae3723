using System.Globalization;
using System.Text;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.NameSilo.Api;
using Renrelia.Hostpanel.Plugins.NameSilo.Configuration;
using Renrelia.Hostpanel.Plugins.NameSilo.Contacts;
using Renrelia.Hostpanel.Plugins.NameSilo.Domains;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Orders;

/// <summary>
/// Wraps the registrar calls for availability, prices and orders. Every order path reads the
/// account before and after sending, so a repeated order ends as AlreadyDone rather than charging
/// twice.
/// </summary>
internal sealed class NameSiloOrderService
{
    /// <summary>
    /// Term bounds in years, inclusive. MinYears is also the only term the price sheet fills in.
    /// </summary>
    private const int MinYears = 1;
    private const int MaxYears = 10;
    private const string Base64AuthPrefix = "base64:";
    /// <summary>
    /// Only a "premium" value of exactly 1 marks a premium domain. A missing or other value counts
    /// as a normal offer.
    /// </summary>
    private const int PremiumFlag = 1;
    /// <summary>
    /// Words of a transfer status that mean the transfer ended without the domain moving, so it is
    /// no longer under way.
    /// </summary>
    private static readonly string[] EndedTransferWords = ["fail", "reject", "cancel"];

    private readonly NameSiloClient _client;
    private readonly NameSiloDomainLookup _lookup;
    private readonly ILogger _logger;

    public NameSiloOrderService(NameSiloClient client, NameSiloDomainLookup lookup, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(lookup);
        ArgumentNullException.ThrowIfNull(logger);
        _client = client;
        _lookup = lookup;
        _logger = logger;
    }

    /// <summary>Checks one domain's availability and, if a premium domain, its price.</summary>
    public async Task<ValueResult<RegistrarAvailability, RegistrarRefusalReason>> CheckAvailabilityAsync(
        RegistrarAvailabilityContext context, CancellationToken ct)
    {
        // An unusable name is a completed answer (InvalidDomain), not a refusal. Only a failed or
        // unmatched reply gives CallRefused.
        var domain = NameSiloDomainName.Normalize(context.DomainName);
        if (domain is null)
        {
            return ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Done(
                new RegistrarAvailability(false) { Reason = RegistrarAvailabilityReason.InvalidDomain });
        }

        var availability = await ReadAvailabilityAsync(context.Connection, domain, ct);
        return availability is null
            ? ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.CallRefused)
            : ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Done(availability);
    }

    /// <summary>Reads the account's price sheet and maps it onto the shared result shape.</summary>
    public async Task<ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>> GetTldPricingAsync(
        RegistrarPricingContext context, CancellationToken ct)
    {
        var reply = await _client.SendAsync(context.Connection, "getPrices", [], ct);
        if (!reply.IsSuccess)
        {
            LogRefusal("getPrices", reply.Code);
            return ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.Refused(
                RegistrarRefusalReason.CallRefused);
        }

        var prices = new List<RegistrarTldPricing>();
        foreach (var tld in reply.Body.EnumerateObject())
        {
            // Entries that are not objects carry no prices and are skipped.
            if (tld.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // A TLD is listed only when all three amounts parse. A TLD missing any one is left out
            // entirely rather than listed with a gap.
            if (NameSiloJson.Amount(tld.Value, "registration") is not { } registration
                || NameSiloJson.Amount(tld.Value, "transfer") is not { } transfer
                || NameSiloJson.Amount(tld.Value, "renew") is not { } renewal)
            {
                continue;
            }

            // Each list holds just the one-year price, always in USD. A two-year price is not in
            // the result.
            prices.Add(new RegistrarTldPricing(
                tld.Name.ToLowerInvariant(),
                NameSiloDefaults.PriceCurrency,
                new Dictionary<int, decimal> { [MinYears] = registration },
                new Dictionary<int, decimal> { [MinYears] = transfer },
                new Dictionary<int, decimal> { [MinYears] = renewal }));
        }

        return ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.Done(prices);
    }

    /// <summary>Registers a domain for the term Hostpanel sends, checking it first.</summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(
        RegistrarRegisterContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.DomainName);
        if (domain is null)
        {
            // Here an unusable name maps to DomainUnavailable. Transfer maps the same case to
            // CallRefused.
            return Refused(RegistrarRefusalReason.DomainUnavailable);
        }

        if (context.Years is < MinYears or > MaxYears)
        {
            return Refused(RegistrarRefusalReason.CallRefused);
        }

        var nameservers = NameSiloNameservers.Normalize(context.Nameservers);
        if (nameservers is null)
        {
            return Refused(RegistrarRefusalReason.InvalidNameservers);
        }

        // Built before the order is sent, so a contact it cannot use is refused
        // without registering anything.
        var contact = NameSiloContactFields.ToParameters(context.Contact, context.ExtendedAttributes);
        if (contact is null)
        {
            return Refused(RegistrarRefusalReason.InvalidContact);
        }

        // Registered already — to the account or another one — is success rather
        // than an error, so repeating the order never charges twice.
        var existing = await _lookup.FindAsync(context.Connection, domain, ct);
        if (existing is not null)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(
                new RegistrarOrder(domain, existing.ExpiresAt, WasTransfer: false));
        }

        var parameters = new List<KeyValuePair<string, string>>
        {
            new("domain", domain),
            new("years", context.Years.ToString(CultureInfo.InvariantCulture)),
            new("private", Bit(context.WhoisPrivacy)),
            new("auto_renew", Bit(context.AutoRenew)),
        };
        parameters.AddRange(NameSiloNameservers.ToParameters(nameservers));
        parameters.AddRange(contact);

        var reply = await _client.SendAsync(context.Connection, "registerDomain", parameters, ct);
        // IsOrderPlaced may accept codes other than the plain success code. Those orders still
        // succeed, and LogDefaultsUsed warns about them.
        if (NameSiloReplyCodes.IsOrderPlaced(reply.Code))
        {
            LogDefaultsUsed("registerDomain", reply.Code);
            // The read-back only fills in the expiry. If the lookup finds nothing, the order is
            // still Done with a null ExpiresAt.
            var registered = await _lookup.FindAsync(context.Connection, domain, ct);
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Done(
                new RegistrarOrder(domain, registered?.ExpiresAt, WasTransfer: false));
        }

        // Refused: the domain may have registered between the check and the
        // order.
        LogRefusal("registerDomain", reply.Code);
        return await RefusedRegistrationAsync(context.Connection, domain, ct);
    }

    /// <summary>Starts a transfer using the EPP code, resuming one already under way.</summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> TransferAsync(
        RegistrarTransferContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.DomainName);
        if (domain is null)
        {
            return Refused(RegistrarRefusalReason.CallRefused);
        }

        // Only a one-year transfer term is accepted.
        if (context.Years != 1)
        {
            return Refused(RegistrarRefusalReason.CallRefused);
        }

        // Null, empty or whitespace-only codes are refused before any call. A non-blank code is
        // encoded as given, including any surrounding spaces.
        if (string.IsNullOrWhiteSpace(context.EppCode))
        {
            return Refused(RegistrarRefusalReason.InvalidEppCode);
        }

        // Built before the transfer starts, so a contact it cannot use is
        // refused without sending anything — or paying for the transfer twice.
        var contact = NameSiloContactFields.ToParameters(context.Contact, context.ExtendedAttributes);
        if (contact is null)
        {
            return Refused(RegistrarRefusalReason.InvalidContact);
        }

        // Moved here already — to the account or another one — is success too,
        // so repeating the order never starts a second transfer.
        var moved = await ReadOrderAsync(context.Connection, domain, ct);
        if (moved is not null)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(moved);
        }

        var parameters = new List<KeyValuePair<string, string>>
        {
            new("domain", domain),
            new("auth", Base64AuthPrefix +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(context.EppCode))),
            new("private", Bit(context.WhoisPrivacy)),
        };
        parameters.AddRange(contact);

        // No years, nameservers or auto-renew are sent with a transfer, only the domain, code,
        // privacy flag and contact.
        var reply = await _client.SendAsync(context.Connection, "transferDomain", parameters, ct);
        if (NameSiloReplyCodes.IsOrderPlaced(reply.Code))
        {
            LogDefaultsUsed("transferDomain", reply.Code);
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Done(
                new RegistrarOrder(domain, ExpiresAt: null, WasTransfer: true));
        }

        LogRefusal("transferDomain", reply.Code);

        // A transfer already under way is refused again on a repeat — which is
        // the order Hostpanel is waiting to see succeed.
        var resumed = await ReadOrderAsync(context.Connection, domain, ct);
        return resumed is null
            ? Refused(RegistrarRefusalReason.TransferRefused)
            : ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(resumed);
    }

    /// <summary>Renews a domain; one already renewed elsewhere counts as done.</summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RenewAsync(
        RegistrarRenewContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.NotFound();
        }

        if (context.Years is < MinYears or > MaxYears)
        {
            return Refused(RegistrarRefusalReason.CallRefused);
        }

        // After a renewal made elsewhere the account already covers the
        // requested term, and renewing again would add to it — which a repeat
        // could not undo. So the account is read first.
        var existing = await _lookup.FindAsync(context.Connection, domain, ct);
        if (existing is null)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.NotFound();
        }

        // The renewal counts as done when the account expiry has reached the recorded expiry plus
        // Years. The comparison uses UTC calendar days only, so a time-of-day difference cannot
        // decide it. For example, with Years = 2, an account expiry on the same day two years
        // after the recorded one is enough. If either date is unknown, the renewal is sent.
        if (context.CurrentExpiresAt is { } recorded
            && existing.ExpiresAt is { } accountExpiry
            && accountExpiry.UtcDateTime.Date >= recorded.UtcDateTime.Date.AddYears(context.Years))
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(
                new RegistrarOrder(domain, accountExpiry, WasTransfer: false));
        }

        var reply = await _client.SendAsync(context.Connection, "renewDomain",
        [
            new("domain", domain),
            new("years", context.Years.ToString(CultureInfo.InvariantCulture)),
        ], ct);

        // Only a plain success counts here. Unlike register and transfer, IsOrderPlaced is not
        // used.
        if (!reply.IsSuccess)
        {
            LogRefusal("renewDomain", reply.Code);
            return Refused(RegistrarRefusalReason.CallRefused);
        }

        // As with register, a failed read-back leaves ExpiresAt null but the renewal is still
        // Done.
        var renewed = await _lookup.FindAsync(context.Connection, domain, ct);
        return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Done(
            new RegistrarOrder(domain, renewed?.ExpiresAt, WasTransfer: false));
    }

    /// <summary>Reads a domain's state, for the active check.</summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> CheckDomainActiveAsync(
        RegistrarDomainContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.NotFound();
        }

        var order = await ReadOrderAsync(context.Connection, domain, ct);
        return order is null
            ? ValueResult<RegistrarOrder, RegistrarRefusalReason>.NotFound()
            : ValueResult<RegistrarOrder, RegistrarRefusalReason>.Done(order);
    }

    /// <summary>Registered already counts as success; anything else is refused.</summary>
    private async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RefusedRegistrationAsync(
        RegistrarConnection connection,
        string domain,
        CancellationToken ct)
    {
        // Checked first, so a domain this account now holds is success even though the order call
        // was refused.
        var registered = await _lookup.FindAsync(connection, domain, ct);
        if (registered is not null)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(
                new RegistrarOrder(domain, registered.ExpiresAt, WasTransfer: false));
        }

        var availability = await ReadAvailabilityAsync(connection, domain, ct);
        // Only a definite "not available" becomes DomainUnavailable. A failed check, or a reply
        // that still says available, is CallRefused.
        return availability is { IsAvailable: false }
            ? Refused(RegistrarRefusalReason.DomainUnavailable)
            : Refused(RegistrarRefusalReason.CallRefused);
    }

    /// <summary>
    /// Where a domain stands now: in the account it is active, mid-transfer it
    /// is reported as a transfer, and otherwise unknown.
    /// </summary>
    private async Task<RegistrarOrder?> ReadOrderAsync(
        RegistrarConnection connection,
        string domain,
        CancellationToken ct)
    {
        var registered = await _lookup.FindAsync(connection, domain, ct);
        if (registered is not null)
        {
            return new RegistrarOrder(domain, registered.ExpiresAt, WasTransfer: false);
        }

        // This is reached only when the domain is not in the account. A successful status reply
        // counts as a transfer unless its status says that transfer failed, was rejected or was
        // cancelled: then a new order must be sent, not reported as already under way.
        var transfer = await _client.SendAsync(connection, "checkTransferStatus",
            [new("domain", domain)], ct);
        var status = NameSiloJson.Text(transfer.Body, "status") ?? string.Empty;

        return transfer.IsSuccess
            && !EndedTransferWords.Any(word => status.Contains(word, StringComparison.OrdinalIgnoreCase))
            ? new RegistrarOrder(domain, ExpiresAt: null, WasTransfer: true)
            : null;
    }

    /// <summary>Reads the account's availability reply for one domain.</summary>
    private async Task<RegistrarAvailability?> ReadAvailabilityAsync(
        RegistrarConnection connection,
        string domain,
        CancellationToken ct)
    {
        var reply = await _client.SendAsync(connection, "checkRegisterAvailability",
            [new("domains", domain)], ct);

        if (!reply.IsSuccess)
        {
            LogRefusal("checkRegisterAvailability", reply.Code);
            return null;
        }

        // The lists are tried in order: available, then unavailable, then invalid. A domain in
        // none of them gives null, which callers treat as CallRefused.
        var available = Find(reply.Body, "available", domain);
        if (available is { } offered)
        {
            var premium = NameSiloJson.Integer(offered, "premium") == PremiumFlag;
            // A premium domain whose price does not parse still reports PremiumDomain, but with no
            // PremiumPrice.
            var price = NameSiloJson.Amount(offered, "price");
            return new RegistrarAvailability(true)
            {
                Reason = premium ? RegistrarAvailabilityReason.PremiumDomain : null,
                PremiumPrice = premium && price is { } amount
                    ? new RegistrarPremiumPrice(NameSiloDefaults.PriceCurrency, amount, Renewal: null)
                    : null,
            };
        }

        return Find(reply.Body, "unavailable", domain) is not null
            ? new RegistrarAvailability(false) { Reason = RegistrarAvailabilityReason.TakenAlready }
            : Find(reply.Body, "invalid", domain) is not null
                ? new RegistrarAvailability(false) { Reason = RegistrarAvailabilityReason.InvalidDomain }
                : null;
    }

    /// <summary>
    /// Returns the first entry in the list whose name matches, or null if none does.
    /// </summary>
    private static JsonElement? Find(JsonElement reply, string list, string domain)
    {
        foreach (var entry in NameSiloJson.Items(reply, list))
        {
            // List entries may be bare domain strings or objects carrying a "domain" field. Both
            // are matched trimmed and case-insensitively.
            var name = entry.ValueKind == JsonValueKind.String
                ? entry.GetString()
                : NameSiloJson.Text(entry, "domain");

            if (string.Equals(name?.Trim(), domain, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }
        }

        return null;
    }

    private static ValueResult<RegistrarOrder, RegistrarRefusalReason> Refused(
        RegistrarRefusalReason reason) =>
        ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(reason);

    private static string Bit(bool value) => value ? "1" : "0";

    /// <summary>Records an order that was placed with a code other than the plain success code.</summary>
    private void LogDefaultsUsed(string operation, int code)
    {
        if (code != NameSiloReplyCodes.Success)
        {
            _logger.LogWarning(
                "NameSilo {Operation} placed the order with account defaults, code {Code}",
                operation,
                code);
        }
    }

    /// <summary>Records a refusal code so it can be investigated later.</summary>
    private void LogRefusal(string operation, int code) =>
        _logger.LogWarning("NameSilo {Operation} refused with code {Code}", operation, code);
}
