// Stands in for the hosting panel's SDK, which no registry serves: only the members the plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Registrar;

/// <summary>The account a registrar plug-in works under; <see cref="ApiUrl"/> is the address used in test mode.</summary>
public sealed record RegistrarConnection(string? ApiKey, string? ApiUrl, bool TestMode);

/// <summary>A domain the panel manages.</summary>
public sealed record RegistrarDomain(string Name);

/// <summary>A telephone number split into its country calling code and the number within it.</summary>
public sealed record PhoneNumber(string CountryCode, string Number)
{
    /// <summary>The number in the dotted EPP form, such as <c>+44.2071234567</c>.</summary>
    public string ToEpp() => "+" + CountryCode + "." + Number;
}

/// <summary>A domain contact; <see cref="PhoneNumber"/>, when set, is preferred over the raw <see cref="Phone"/> text.</summary>
public sealed record RegistrarContact(
    string FirstName,
    string LastName,
    string? Organization,
    string Email,
    string? Phone,
    string Address1,
    string? Address2,
    string City,
    string State,
    string PostalCode,
    string Country)
{
    public PhoneNumber? PhoneNumber { get; init; }
}

/// <summary>The contacts for the roles other than the registrant; a role left empty takes the contact given.</summary>
public sealed record RegistrarRoleContacts(RegistrarContact? Admin, RegistrarContact? Technical, RegistrarContact? Billing)
{
    /// <summary>No role contact: every role takes the registrant.</summary>
    public static RegistrarRoleContacts None { get; } = new(null, null, null);

    public RegistrarContact AdminOr(RegistrarContact fallback) => Admin ?? fallback;

    public RegistrarContact TechnicalOr(RegistrarContact fallback) => Technical ?? fallback;

    public RegistrarContact BillingOr(RegistrarContact fallback) => Billing ?? fallback;
}

/// <summary>One DNS record; <see cref="Priority"/> is for MX.</summary>
public sealed record RegistrarDnsRecord(string? Id, RegistrarDnsRecordType Type, string Host, string Value, int Ttl, int? Priority);

/// <summary>A registration, transfer or renewal as it stands at the registrar.</summary>
public sealed record RegistrarOrder(string DomainName, DateTimeOffset? ExpiresAt, bool WasTransfer);

/// <summary>A premium domain's price.</summary>
public sealed record RegistrarPremiumPrice(string Currency, decimal Amount, decimal? Renewal);

/// <summary>Whether a domain can be registered, and why not or at what premium.</summary>
public sealed record RegistrarAvailability(bool IsAvailable)
{
    public RegistrarAvailabilityReason? Reason { get; init; }

    public RegistrarPremiumPrice? PremiumPrice { get; init; }
}

/// <summary>One TLD's prices by term in years.</summary>
public sealed record RegistrarTldPricing(
    string Tld,
    string Currency,
    IReadOnlyDictionary<int, decimal> Registration,
    IReadOnlyDictionary<int, decimal> Transfer,
    IReadOnlyDictionary<int, decimal> Renewal);

/// <summary>What WHOIS says of a domain.</summary>
public sealed record RegistrarWhois(string Registrar, string Status, DateTimeOffset CreatedDate, DateTimeOffset ExpiryDate);

/// <summary>A domain's transfer authorisation code.</summary>
public sealed record RegistrarEppCode(string Code);

/// <summary>One email forwarding rule: mail to the source goes to the destination.</summary>
public sealed record RegistrarEmailForwardingRule(string Source, string Destination);

public sealed record RegistrarTestConnectionContext(RegistrarConnection Connection);

public sealed record RegistrarPricingContext(RegistrarConnection Connection);

public sealed record RegistrarAvailabilityContext(RegistrarConnection Connection, string DomainName);

public sealed record RegistrarWhoisContext(RegistrarConnection Connection, string DomainName);

public sealed record RegistrarRegisterContext(
    RegistrarConnection Connection,
    string DomainName,
    int Years,
    IReadOnlyList<string> Nameservers,
    RegistrarContact Contact,
    IReadOnlyDictionary<string, string> ExtendedAttributes,
    bool WhoisPrivacy,
    bool AutoRenew);

public sealed record RegistrarTransferContext(
    RegistrarConnection Connection,
    string DomainName,
    int Years,
    string? EppCode,
    RegistrarContact Contact,
    IReadOnlyDictionary<string, string> ExtendedAttributes,
    bool WhoisPrivacy);

public sealed record RegistrarRenewContext(
    RegistrarConnection Connection, RegistrarDomain Domain, int Years, DateTimeOffset? CurrentExpiresAt);

public sealed record RegistrarDomainContext(RegistrarConnection Connection, RegistrarDomain Domain);

public sealed record RegistrarFlagContext(RegistrarConnection Connection, RegistrarDomain Domain, bool Enabled);

public sealed record RegistrarNameserversContext(
    RegistrarConnection Connection, RegistrarDomain Domain, IReadOnlyList<string> Nameservers);

public sealed record RegistrarContactContext(
    RegistrarConnection Connection,
    RegistrarDomain Domain,
    RegistrarContact Contact,
    RegistrarRoleContacts RoleContacts,
    IReadOnlyDictionary<string, string> ExtendedAttributes);

public sealed record RegistrarDnsRecordContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Record);

public sealed record RegistrarDnsRecordUpdateContext(
    RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Current, RegistrarDnsRecord Updated);

public sealed record RegistrarDnsRecordRemovalContext(
    RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Record);

public sealed record RegistrarEmailForwardingRuleContext(
    RegistrarConnection Connection, RegistrarDomain Domain, RegistrarEmailForwardingRule Rule);

public sealed record RegistrarEmailForwardingRemovalContext(
    RegistrarConnection Connection, RegistrarDomain Domain, string Source);
