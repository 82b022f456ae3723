// Stands in for the NameSilo API: one account's domains, contacts, DNS records, forwards and
// transfers, kept in memory for the life of the process.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace NameSiloSandbox;

/// <summary>
/// Answers the API's operations against one account. Every answer is a reply object with a numeric
/// code: 300 when the operation went through, 250 to 253 when the change was already so, and
/// another code for a refusal; what one call changes, the next call sees.
/// </summary>
public sealed class SandboxAccount
{
    private const int Success = 300;
    private const int InvalidVersion = 102;
    private const int InvalidType = 103;
    private const int InvalidOperation = 104;
    private const int MissingParameter = 105;
    private const int InvalidParameter = 107;
    private const int InvalidKey = 110;
    private const int NotInAccount = 200;
    private const int Refused = 261;
    private const string OwnRegistrar = "NameSilo, LLC";
    private const string Base64Prefix = "base64:";
    private const string Pending = "Pending";

    /// <summary>The roles a domain names a contact for, spelt as contactDomainAssociate reads them.</summary>
    private static readonly string[] Roles = ["registrant", "administrative", "technical", "billing"];

    /// <summary>Each contact parameter, the member contactList answers it under, and whether it is required.</summary>
    private static readonly (string Parameter, string Member, bool Required)[] ContactFields =
    [
        ("fn", "first_name", true), ("ln", "last_name", true), ("ad", "address", true), ("ad2", "address2", false),
        ("cy", "city", true), ("st", "state", true), ("zp", "zip", true), ("ct", "country", true),
        ("em", "email", true), ("ph", "phone", true), ("cp", "company", false),
    ];

    /// <summary>
    /// Any other type is refused with 107 in this stub, whereas the real NameSilo API also manages
    /// further record types such as SRV and CAA.
    /// </summary>
    private static readonly HashSet<string> RecordTypes = new(StringComparer.Ordinal) { "A", "AAAA", "CNAME", "MX", "TXT" };

    private readonly SandboxSettings _settings;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, Action<Query, JsonObject>> _operations;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Domain> _domains = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> _contacts = new(StringComparer.Ordinal);
    /// <summary>Each transfer ordered, by domain, with the status checkTransferStatus reports.</summary>
    private readonly Dictionary<string, string> _transfers = new(StringComparer.Ordinal);
    private int _lastId;

    public SandboxAccount(SandboxSettings settings, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(time);
        _settings = settings;
        _time = time;
        // getAccountBalance always answers the configured balance, and no operation here checks it
        // or draws on it. The real API pays for registrations, transfers and renewals from the
        // account's funds and refuses when they fall short. retrieveAuthCode here only refuses a
        // locked domain and sends nothing, whereas the real API emails the code to the domain's
        // contact.
        _operations = new(StringComparer.Ordinal)
        {
            ["getAccountBalance"] = (_, reply) => reply["balance"] = _settings.Balance,
            ["getPrices"] = GetPrices,
            ["checkRegisterAvailability"] = CheckRegisterAvailability,
            ["registerDomain"] = RegisterDomain,
            ["transferDomain"] = TransferDomain,
            ["checkTransferStatus"] = CheckTransferStatus,
            ["renewDomain"] = RenewDomain,
            ["getDomainInfo"] = GetDomainInfo,
            ["whoisInfo"] = WhoisInfo,
            ["retrieveAuthCode"] = (query, _) => RefuseIf(Owned(query).Locked, Refused, "The domain is locked"),
            ["changeNameServers"] = (query, _) => Owned(query).Nameservers = Nameservers(query),
            ["domainLock"] = (query, _) => SetLock(Owned(query), true, 252, "Domain is already locked"),
            ["domainUnlock"] = (query, _) => SetLock(Owned(query), false, 253, "Domain is already unlocked"),
            ["addAutoRenewal"] = (query, _) => SetAutoRenew(Owned(query), true, 250, "Auto-renewal is already on"),
            ["removeAutoRenewal"] = (query, _) => SetAutoRenew(Owned(query), false, 251, "Auto-renewal is already off"),
            ["addPrivacy"] = (query, _) => Owned(query).Private = true,
            ["removePrivacy"] = (query, _) => Owned(query).Private = false,
            ["contactList"] = ContactList,
            ["contactAdd"] = (query, reply) => reply["contact_id"] = AddContact(Contact(query)),
            ["contactDomainAssociate"] = ContactDomainAssociate,
            ["dnsListRecords"] = DnsListRecords,
            ["dnsAddRecord"] = DnsAddRecord,
            ["dnsUpdateRecord"] = DnsUpdateRecord,
            ["dnsDeleteRecord"] = DnsDeleteRecord,
            ["listEmailForwards"] = ListEmailForwards,
            ["configureEmailForward"] = ConfigureEmailForward,
            ["deleteEmailForward"] = DeleteEmailForward,
        };
    }

    /// <summary>The whole answer document to one request: the operation asked, and the reply.</summary>
    public JsonObject Answer(string operation, IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        JsonObject reply = new() { ["code"] = Success, ["detail"] = "success" };
        try
        {
            Query query = new(parameters);
            RefuseIf(query.Optional("version") != "1", InvalidVersion, "Invalid API version");
            RefuseIf(query.Optional("type") != "json", InvalidType, "Invalid API type");
            RefuseIf(query.Optional("key") != _settings.ApiKey, InvalidKey, "Invalid API key");
            Action<Query, JsonObject> handler = _operations.GetValueOrDefault(operation)
                ?? throw new Refusal(InvalidOperation, "Invalid API operation");
            // Each handler checks everything it reads before it changes anything, so a refusal
            // leaves the account as it was.
            lock (_gate)
            {
                handler(query, reply);
            }
        }
        catch (Refusal refusal)
        {
            reply = new() { ["code"] = refusal.Code, ["detail"] = refusal.Message };
        }

        return new JsonObject { ["request"] = new JsonObject { ["operation"] = operation }, ["reply"] = reply };
    }

    private DateOnly Today => DateOnly.FromDateTime(_time.GetUtcNow().UtcDateTime);

    private void GetPrices(Query query, JsonObject reply)
    {
        foreach ((string tld, TldPrice price) in _settings.Prices)
        {
            reply[tld] = new JsonObject
            {
                ["registration"] = price.Registration, ["transfer"] = price.Transfer, ["renew"] = price.Renew,
            };
        }
    }

    private void CheckRegisterAvailability(Query query, JsonObject reply)
    {
        JsonArray available = [], unavailable = [], invalid = [];
        foreach (string name in query.Required("domains").ToLowerInvariant().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (StandingOf(name))
            {
                case Standing.Invalid:
                    invalid.Add(name);
                    break;
                case Standing.Taken:
                    unavailable.Add(name);
                    break;
                default:
                    bool premium = _settings.PremiumOffers.TryGetValue(name, out decimal premiumPrice);
                    available.Add(new JsonObject
                    {
                        ["domain"] = name,
                        ["price"] = premium ? premiumPrice : _settings.Prices[Tld(name)].Registration,
                        ["premium"] = premium ? 1 : 0,
                        ["duration"] = 1,
                    });
                    break;
            }
        }

        reply["available"] = available;
        reply["unavailable"] = unavailable;
        reply["invalid"] = invalid;
    }

    private void RegisterDomain(Query query, JsonObject reply)
    {
        string name = query.Domain;
        int years = query.Number("years", 1, 10);
        List<string> nameservers = Nameservers(query);
        JsonObject contact = Contact(query);
        RefuseIf(StandingOf(name) != Standing.Free, Refused, "Domain is not available");

        string contactId = AddContact(contact);
        _domains[name] = new Domain(name, Today, Today.AddYears(years))
        {
            Private = query.Bit("private"),
            AutoRenew = query.Bit("auto_renew"),
            Nameservers = nameservers,
            ContactIds = Roles.ToDictionary(role => role, _ => contactId, StringComparer.Ordinal),
        };
    }

    private void TransferDomain(Query query, JsonObject reply)
    {
        string name = query.Domain;
        string auth = query.Required("auth");
        Contact(query);
        if (auth.StartsWith(Base64Prefix, StringComparison.Ordinal))
        {
            try
            {
                auth = Encoding.UTF8.GetString(Convert.FromBase64String(auth[Base64Prefix.Length..]));
            }
            catch (FormatException)
            {
                throw new Refusal(InvalidParameter, "Invalid auth code");
            }
        }

        // Only a domain held elsewhere, asked for with its own code and not already moving, starts;
        // one whose earlier transfer was rejected can be ordered again. A registrar that rejects
        // transfers does so at once here, where a real one takes days.
        ForeignDomain? foreign = _settings.RegisteredElsewhere.GetValueOrDefault(name);
        RefuseIf(_transfers.GetValueOrDefault(name) == Pending || foreign is null
            || !string.Equals(foreign.EppCode, auth, StringComparison.Ordinal), Refused, "The transfer was refused");
        // A transfer stays at Pending or Transfer Rejected for good in this stub, and the domain
        // never enters the account, whereas a real transfer goes on to complete or fail.
        _transfers[name] = foreign!.RejectsTransfer ? "Transfer Rejected" : Pending;
    }

    private void CheckTransferStatus(Query query, JsonObject reply)
    {
        RefuseIf(!_transfers.TryGetValue(query.Domain, out string? status), Refused, "No transfer was ordered for this domain");
        reply["status"] = status;
    }

    private void RenewDomain(Query query, JsonObject reply)
    {
        Domain domain = Owned(query);
        domain.Expires = domain.Expires.AddYears(query.Number("years", 1, 10));
    }

    private static void SetLock(Domain domain, bool locked, int alreadyCode, string detail)
    {
        RefuseIf(domain.Locked == locked, alreadyCode, detail);
        domain.Locked = locked;
    }

    private static void SetAutoRenew(Domain domain, bool on, int alreadyCode, string detail)
    {
        RefuseIf(domain.AutoRenew == on, alreadyCode, detail);
        domain.AutoRenew = on;
    }

    private void GetDomainInfo(Query query, JsonObject reply)
    {
        Domain domain = Owned(query);
        reply["created"] = Date(domain.Created);
        reply["expires"] = Date(domain.Expires);
        reply["status"] = "Active";
        reply["locked"] = YesNo(domain.Locked);
        reply["private"] = YesNo(domain.Private);
        reply["auto_renew"] = YesNo(domain.AutoRenew);
        reply["nameservers"] = Array(domain.Nameservers.Select(
            (host, index) => new JsonObject { ["position"] = index + 1, ["nameserver"] = host }));
        reply["contact_ids"] = new JsonObject(domain.ContactIds.Select(
            pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value)));
    }

    private void WhoisInfo(Query query, JsonObject reply)
    {
        string name = query.Domain;
        (string Registrar, DateOnly Created, DateOnly Expires)? record =
            _domains.TryGetValue(name, out Domain? domain) ? (OwnRegistrar, domain.Created, domain.Expires)
            : _settings.RegisteredElsewhere.TryGetValue(name, out ForeignDomain? foreign) ? (foreign.Registrar, foreign.Created, foreign.Expires)
            : null;
        reply["domain"] = name;
        reply["registered"] = record is null ? "no" : "yes";
        if (record is { } found)
        {
            reply["registrar"] = found.Registrar;
            reply["created"] = Date(found.Created);
            reply["expires"] = Date(found.Expires);
        }
    }

    private void ContactList(Query query, JsonObject reply)
    {
        string? id = query.Optional("contact_id");
        reply["contact"] = Array(_contacts.Where(pair => id is null || pair.Key == id).Select(pair => pair.Value.DeepClone()));
    }

    private void ContactDomainAssociate(Query query, JsonObject reply)
    {
        Domain domain = Owned(query);
        Dictionary<string, string> chosen = Roles.Where(role => query.Optional(role) is not null)
            .ToDictionary(role => role, role => query.Optional(role)!, StringComparer.Ordinal);
        RefuseIf(chosen.Values.Any(id => !_contacts.ContainsKey(id)), InvalidParameter, "Unknown contact id");
        foreach ((string role, string id) in chosen)
        {
            domain.ContactIds[role] = id;
        }
    }

    private void DnsListRecords(Query query, JsonObject reply)
    {
        reply["resource_record"] = Array(Owned(query).Records.Select(record => new JsonObject
        {
            ["record_id"] = record.Id, ["type"] = record.Type, ["host"] = record.Host,
            ["value"] = record.Value, ["ttl"] = record.Ttl, ["distance"] = record.Distance,
        }));
    }

    private void DnsAddRecord(Query query, JsonObject reply)
    {
        Domain domain = Owned(query);
        string type = query.Required("rrtype").ToUpperInvariant();
        RefuseIf(!RecordTypes.Contains(type), InvalidParameter, "Unsupported record type");
        DnsRecord record = Record(query, domain, type, NextId());
        domain.Records.Add(record);
        reply["record_id"] = record.Id;
    }

    private void DnsUpdateRecord(Query query, JsonObject reply)
    {
        Domain domain = Owned(query);
        int index = RecordIndex(query, domain);
        // The type is kept: an update sends none.
        domain.Records[index] = Record(query, domain, domain.Records[index].Type, domain.Records[index].Id);
    }

    private void DnsDeleteRecord(Query query, JsonObject reply)
    {
        Domain domain = Owned(query);
        domain.Records.RemoveAt(RecordIndex(query, domain));
    }

    private void ListEmailForwards(Query query, JsonObject reply)
    {
        Domain domain = Owned(query);
        reply["addresses"] = Array(domain.Forwards.Select(pair => new JsonObject
        {
            ["email"] = pair.Key + "@" + domain.Name,
            ["forwards_to"] = Array(pair.Value.Select(address => JsonValue.Create(address))),
        }));
    }

    private void ConfigureEmailForward(Query query, JsonObject reply)
    {
        Domain domain = Owned(query);
        string email = query.Required("email").ToLowerInvariant();
        domain.Forwards[email] =
            [query.Required("forward1"), .. Enumerable.Range(2, 4).Select(n => query.Optional("forward" + n)).OfType<string>()];
    }

    private void DeleteEmailForward(Query query, JsonObject reply)
    {
        RefuseIf(!Owned(query).Forwards.Remove(query.Required("email").ToLowerInvariant()), Refused, "No forward exists for that address");
    }

    /// <summary>The account's own domain named by the request, or the refusal for one it does not hold.</summary>
    private Domain Owned(Query query)
        => _domains.GetValueOrDefault(query.Domain)
            ?? throw new Refusal(NotInAccount, "Domain is not active, or does not belong to this user");

    private Standing StandingOf(string name)
    {
        if (name.IndexOf('.') < 1 || !_settings.Prices.ContainsKey(Tld(name)))
        {
            return Standing.Invalid;
        }

        return _domains.ContainsKey(name) || _settings.RegisteredElsewhere.ContainsKey(name) || _transfers.ContainsKey(name)
            ? Standing.Taken
            : Standing.Free;
    }

    /// <summary>What follows the first label: <c>com</c> for <c>example.com</c>.</summary>
    private static string Tld(string name) => name[(name.IndexOf('.') + 1)..];

    private static List<string> Nameservers(Query query)
    {
        List<string> hosts = Enumerable.Range(1, 13).Select(n => query.Optional("ns" + n)?.ToLowerInvariant()).OfType<string>().ToList();
        RefuseIf(hosts.Count < 2, InvalidParameter, "At least two nameservers are required");
        return hosts;
    }

    /// <summary>The contact the request's fields describe, keyed as contactList answers it.</summary>
    private static JsonObject Contact(Query query)
    {
        JsonObject contact = new();
        foreach ((string parameter, string member, bool required) in ContactFields)
        {
            if ((required ? query.Required(parameter) : query.Optional(parameter)) is { } value)
            {
                contact[member] = value;
            }
        }

        return contact;
    }

    private string AddContact(JsonObject contact)
    {
        string id = NextId();
        contact["contact_id"] = id;
        _contacts[id] = contact;
        return id;
    }

    private static DnsRecord Record(Query query, Domain domain, string type, string id)
    {
        // The API takes the host relative to the zone, blank for the apex, and lists it as the full name.
        string? host = query.Optional("rrhost")?.ToLowerInvariant();
        return new DnsRecord(
            id, type, host is null ? domain.Name : host + "." + domain.Name, query.Required("rrvalue"),
            query.Number("rrttl", 1, int.MaxValue, 7207), query.Number("rrdistance", 0, 65535, type == "MX" ? 10 : 0));
    }

    private static int RecordIndex(Query query, Domain domain)
    {
        string id = query.Required("rrid");
        int index = domain.Records.FindIndex(record => record.Id == id);
        RefuseIf(index < 0, Refused, "No record has that id");
        return index;
    }

    private string NextId() => (++_lastId).ToString(CultureInfo.InvariantCulture);

    /// <summary>Refuses with the code and detail when the condition holds.</summary>
    private static void RefuseIf(bool condition, int code, string detail)
    {
        if (condition)
        {
            throw new Refusal(code, detail);
        }
    }

    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string YesNo(bool value) => value ? "Yes" : "No";

    private static JsonArray Array(IEnumerable<JsonNode?> items) => new(items.ToArray());

    private enum Standing
    {
        Invalid,
        Taken,
        Free,
    }

    /// <summary>A refusal, answered as its code and detail.</summary>
    private sealed class Refusal(int code, string detail) : Exception(detail)
    {
        public int Code { get; } = code;
    }

    /// <summary>The request's parameters, read the way the API reads them.</summary>
    private sealed class Query(IReadOnlyDictionary<string, string> values)
    {
        public string Domain => Required("domain").ToLowerInvariant();

        public string? Optional(string name)
            => values.TryGetValue(name, out string? value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

        public string Required(string name)
            => Optional(name) ?? throw new Refusal(MissingParameter, "Missing parameter: " + name);

        public bool Bit(string name) => Optional(name) == "1";

        /// <summary>A whole number in range; when absent, the fallback, or a refusal if there is none.</summary>
        public int Number(string name, int min, int max, int? fallback = null)
        {
            string? text = fallback is null ? Required(name) : Optional(name);
            if (text is null)
            {
                return fallback!.Value;
            }

            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= min && value <= max
                ? value
                : throw new Refusal(InvalidParameter, "Invalid parameter: " + name);
        }
    }

    private sealed record DnsRecord(string Id, string Type, string Host, string Value, int Ttl, int Distance);

    private sealed class Domain(string name, DateOnly created, DateOnly expires)
    {
        public string Name { get; } = name;
        public DateOnly Created { get; } = created;
        public DateOnly Expires { get; set; } = expires;

        // New domains are locked against transfer until the owner unlocks them.
        public bool Locked { get; set; } = true;
        public bool Private { get; set; }
        public bool AutoRenew { get; set; }
        public List<string> Nameservers { get; set; } = [];
        public Dictionary<string, string> ContactIds { get; init; } = new(StringComparer.Ordinal);
        public List<DnsRecord> Records { get; } = [];
        public Dictionary<string, List<string>> Forwards { get; } = new(StringComparer.Ordinal);
    }
}
