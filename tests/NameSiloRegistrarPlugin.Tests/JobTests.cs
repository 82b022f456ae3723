/*
 * Exercises every job of the NameSilo registrar plug-in end to end. Each test calls the plug-in's
 * public members over a connection to the in-memory sandbox account that the class fixture
 * supplies, then asserts on the outcome, refusal reason and value that come back. xUnit builds the
 * class fixture once for the whole class, so every test sees what earlier tests left in the
 * account. For that reason each test works on a domain name of its own, most of them registered
 * first through RegisteredAsync. Many tests repeat a call to fix the already-done rule: repeating
 * a change that has already taken effect reports AlreadyDone, not Completed and not a refusal.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using static Hostpanel.Sdk.Plugins.Enums.PanelOperationOutcome;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Tests;

/// <summary>Each job of the plug-in, run through its public members against the NameSilo stand-in.</summary>
public sealed class JobTests(SandboxFixture sandbox) : IClassFixture<SandboxFixture>
{
    /// <summary>
    /// The contact behind every registration in this class. Job13 expects it back field for field,
    /// so each of its values must survive the round trip through the account's contact store.
    /// </summary>
    private static readonly RegistrarContact Ada = new(
        "Ada", "Lovelace", null, "ada@example.org", "+44.2071234567", "12 St James's Square", null, "London", "London", "SW1Y 4JH", "GB");

    private static readonly Dictionary<string, string> NoExtras = [];
    /// <summary>
    /// Read once when the class loads. The expiry dates asserted below assume that the sandbox
    /// registers on this same UTC day.
    /// </summary>
    private static readonly DateTime Today = DateTime.UtcNow.Date;
    private readonly NameSiloRegistrarPlugin _plugin = sandbox.Plugin;
    private readonly RegistrarConnection _connection = sandbox.Connection;

    [Fact]
    public async Task Job01_TestConnection()
    {
        // A wrong key draws the account's code 110, which the test expects as InvalidCredentials.
        Assert.Equal(PanelConnectionOutcome.Connected, (await _plugin.TestConnectionAsync(new(_connection), default)).Outcome);
        Assert.Equal(PanelConnectionOutcome.InvalidCredentials,
            (await _plugin.TestConnectionAsync(new(_connection with { ApiKey = "wrong-key" }), default)).Outcome);
    }

    [Fact]
    public async Task Job02_CheckAvailability()
    {
        // The account lowercases names before lookup, so the mixed-case name counts as free.
        // example.xyz fails because its TLD has no price, and a name without a dot is invalid;
        // both must come back as InvalidDomain, not as taken.
        RegistrarAvailability? free = (await _plugin.CheckAvailabilityAsync(new(_connection, "Fresh-Name.com"), default)).Value;
        RegistrarAvailability? taken = (await _plugin.CheckAvailabilityAsync(new(_connection, "taken.com"), default)).Value;
        RegistrarAvailability? noPrice = (await _plugin.CheckAvailabilityAsync(new(_connection, "example.xyz"), default)).Value;
        RegistrarAvailability? badName = (await _plugin.CheckAvailabilityAsync(new(_connection, "not a name"), default)).Value;
        RegistrarAvailability? premium = (await _plugin.CheckAvailabilityAsync(new(_connection, "gold.com"), default)).Value;

        Assert.Equal(new RegistrarAvailability(true), free);
        Assert.Equal(RegistrarAvailabilityReason.TakenAlready, Assert.IsType<RegistrarAvailability>(taken).Reason);
        Assert.Equal(RegistrarAvailabilityReason.InvalidDomain, Assert.IsType<RegistrarAvailability>(noPrice).Reason);
        Assert.Equal(RegistrarAvailabilityReason.InvalidDomain, Assert.IsType<RegistrarAvailability>(badName).Reason);
        // gold.com must be a premium offer in the sandbox's settings. The account then answers
        // premium 1 with that offer's own price, and the test expects the name still available,
        // marked PremiumDomain, with the price in USD.
        Assert.Equal(new RegistrarAvailability(true)
        {
            Reason = RegistrarAvailabilityReason.PremiumDomain, PremiumPrice = new("USD", 2500m, null),
        }, premium);
    }

    [Fact]
    public async Task Job03_TldPricing()
    {
        var pricing = await _plugin.GetTldPricingAsync(new(_connection), default);

        // The account gives one price per action with no term, and the test expects it under a
        // one-year key. The count of three must match the TLDs the sandbox prices.
        RegistrarTldPricing com = Assert.Single(pricing.Value!, tld => tld.Tld == "com");
        Assert.Equal((10.95m, 10.95m, 13.95m, "USD"), (com.Registration[1], com.Transfer[1], com.Renewal[1], com.Currency));
        Assert.Equal(3, pricing.Value!.Count);
    }

    [Fact]
    public async Task Job04_Register()
    {
        // The name and one nameserver are in mixed case, so the order returned must carry the
        // lowercased name.
        RegistrarRegisterContext order = new(
            _connection, "Job04-Register.com", 2, ["NS1.Example.net", "ns2.example.net"], Ada, NoExtras, false, true);

        var first = await _plugin.RegisterAsync(order, default);
        // The name is now held, so the account refuses a second identical order with 261, yet the
        // test expects AlreadyDone. Ordering taken.com, which is held elsewhere, must instead give
        // DomainUnavailable.
        var again = await _plugin.RegisterAsync(order, default);
        var whois = await _plugin.GetWhoisAsync(new(_connection, "job04-register.com"), default);
        var elsewhere = await _plugin.RegisterAsync(order with { DomainName = "taken.com" }, default);

        Assert.Equal(Completed, first.Outcome);
        Assert.Equal(new RegistrarOrder("job04-register.com", Today.AddYears(2), false), first.Value);
        Assert.Equal(AlreadyDone, again.Outcome);
        // For a domain in the account, WHOIS names the account's own registrar, with creation
        // today and expiry two years on.
        Assert.Equal(("NameSilo, LLC", Today, Today.AddYears(2)),
            (whois.Value!.Registrar, whois.Value.CreatedDate.UtcDateTime, whois.Value.ExpiryDate.UtcDateTime));
        Assert.Equal(RegistrarRefusalReason.DomainUnavailable, elsewhere.Reason);
    }

    [Fact]
    public async Task Job05_Transfer()
    {
        // taken.com must be held elsewhere with the code Epp#Code-42 in the sandbox's settings, or
        // no transfer of it could start.
        RegistrarTransferContext transfer = new(_connection, "taken.com", 1, "wrong-code", Ada, NoExtras, true);

        var wrongCode = await _plugin.TransferAsync(transfer, default);
        var started = await _plugin.TransferAsync(transfer with { EppCode = "Epp#Code-42" }, default);
        // While the first transfer is Pending, the account refuses a repeat with the same code 261
        // it gives for a wrong code. The plug-in has to tell the two apart: the wrong code is
        // TransferRefused, the repeat AlreadyDone.
        var again = await _plugin.TransferAsync(transfer with { EppCode = "Epp#Code-42" }, default);
        // The transfer never leaves Pending and taken.com never joins the account, yet the test
        // expects Completed with WasTransfer set.
        var active = await _plugin.CheckDomainActiveAsync(new(_connection, new("taken.com")), default);
        // The registrar holding held.org rejects each transfer: an ended transfer is ordered anew.
        var rejected = await _plugin.TransferAsync(transfer with { DomainName = "held.org", EppCode = "hold-9" }, default);
        // The account records the first order as Transfer Rejected and, since that is not Pending,
        // accepts the same order again. CheckDomainActive then gives NotFound, because held.org
        // never joins the account.
        var reordered = await _plugin.TransferAsync(transfer with { DomainName = "held.org", EppCode = "hold-9" }, default);
        var rejectedActive = await _plugin.CheckDomainActiveAsync(new(_connection, new("held.org")), default);

        Assert.Equal((Refused, RegistrarRefusalReason.TransferRefused), (wrongCode.Outcome, wrongCode.Reason));
        Assert.Equal((Completed, true), (started.Outcome, started.Value!.WasTransfer));
        Assert.Equal((AlreadyDone, true), (again.Outcome, again.Value!.WasTransfer));
        Assert.Equal((Completed, true), (active.Outcome, active.Value!.WasTransfer));
        Assert.Equal((Completed, Completed, NotFound), (rejected.Outcome, reordered.Outcome, rejectedActive.Outcome));
    }

    /// <summary>Also the renewal's already-done rule: an account expiry that already covers the term renews nothing.</summary>
    [Fact]
    public async Task Job06_Renew()
    {
        RegistrarDomain domain = await RegisteredAsync("job06-renew.com");
        // The expiry the panel holds, one year from today, which matches the one-year
        // registration.
        DateTimeOffset recorded = new(Today.AddYears(1));

        // Trace: the registration expires at today plus one, so renewing two years gives today
        // plus three. The repeat carries the same recorded expiry; the account's today plus three
        // already covers recorded plus two, so nothing is renewed. The third call is recorded at
        // today plus three with one year and reaches today plus four.
        var renewed = await _plugin.RenewAsync(new(_connection, domain, 2, recorded), default);
        var repeated = await _plugin.RenewAsync(new(_connection, domain, 2, recorded), default);
        var renewedAgain = await _plugin.RenewAsync(new(_connection, domain, 1, recorded.AddYears(2)), default);
        // An unknown domain draws the account's code 200, which the test expects as NotFound.
        var missing = await _plugin.RenewAsync(new(_connection, new("never-registered.com"), 1, recorded), default);

        Assert.Equal((Completed, Today.AddYears(3)), (renewed.Outcome, renewed.Value!.ExpiresAt?.UtcDateTime));
        Assert.Equal((AlreadyDone, Today.AddYears(3)), (repeated.Outcome, repeated.Value!.ExpiresAt?.UtcDateTime));
        Assert.Equal((Completed, Today.AddYears(4)), (renewedAgain.Outcome, renewedAgain.Value!.ExpiresAt?.UtcDateTime));
        Assert.Equal(NotFound, missing.Outcome);
    }

    [Fact]
    public async Task Job07_CheckDomainActive()
    {
        RegistrarDomain domain = await RegisteredAsync("job07-active.com");

        var active = await _plugin.CheckDomainActiveAsync(new(_connection, domain), default);
        var unknown = await _plugin.CheckDomainActiveAsync(new(_connection, new("never-registered.com")), default);

        Assert.Equal(Completed, active.Outcome);
        // A domain registered for one year reads back with an expiry a year out and WasTransfer
        // false.
        Assert.Equal(new RegistrarOrder("job07-active.com", Today.AddYears(1), false), active.Value);
        Assert.Equal(NotFound, unknown.Outcome);
    }

    [Fact]
    public async Task Job08_OutgoingTransfer()
    {
        RegistrarDomain domain = await RegisteredAsync("job08-outgoing.com");

        var started = await _plugin.InitiateOutgoingTransferAsync(new(_connection, domain), default);
        // New domains start locked. This unlock gives AlreadyDone only because the outgoing
        // transfer has already unlocked the domain.
        var unlockAgain = await _plugin.SetRegistrarLockAsync(new(_connection, domain, false), default);
        var unknown = await _plugin.InitiateOutgoingTransferAsync(new(_connection, new("never-registered.com")), default);

        Assert.Equal(Completed, started.Outcome);
        Assert.Equal(AlreadyDone, unlockAgain.Outcome);
        Assert.Equal(NotFound, unknown.Outcome);
    }

    [Fact]
    public async Task Job09_Nameservers()
    {
        RegistrarDomain domain = await RegisteredAsync("job09-nameservers.com");

        var changed = await _plugin.SetNameserversAsync(new(_connection, domain, ["a.dns.net", "b.dns.net", "c.dns.net"]), default);
        // The same three hosts in another order, one upper-cased and one with a final dot, must
        // count as the same set and give AlreadyDone.
        var sameSet = await _plugin.SetNameserversAsync(new(_connection, domain, ["C.dns.net.", "a.dns.net", "b.dns.net"]), default);
        // The account takes any two or more names without checking them, so the InvalidParams
        // refusal has to come from the plug-in itself.
        var badHost = await _plugin.SetNameserversAsync(new(_connection, domain, ["a.dns.net", "bad host"]), default);

        Assert.Equal(Completed, changed.Outcome);
        Assert.Equal(AlreadyDone, sameSet.Outcome);
        Assert.Equal((Refused, RegistrarRefusalReason.InvalidParams), (badHost.Outcome, badHost.Reason));
    }

    /// <summary>Also the already-so codes 252 and 253, and a missing domain told apart from a refusal.</summary>
    [Fact]
    public async Task Job10_RegistrarLock()
    {
        RegistrarDomain domain = await RegisteredAsync("job10-lock.com");

        // A new domain is locked, so the first lock draws 252, which is AlreadyDone. The unlock
        // completes, a second unlock draws 253, relocking completes, and an unknown domain draws
        // 200, which is NotFound.
        PanelOperationOutcome[] outcomes =
        [
            (await _plugin.SetRegistrarLockAsync(new(_connection, domain, true), default)).Outcome,
            (await _plugin.SetRegistrarLockAsync(new(_connection, domain, false), default)).Outcome,
            (await _plugin.SetRegistrarLockAsync(new(_connection, domain, false), default)).Outcome,
            (await _plugin.SetRegistrarLockAsync(new(_connection, domain, true), default)).Outcome,
            (await _plugin.SetRegistrarLockAsync(new(_connection, new("never-registered.com"), true), default)).Outcome,
        ];

        Assert.Equal([AlreadyDone, Completed, AlreadyDone, Completed, NotFound], outcomes);
    }

    /// <summary>Also the already-so codes 250 and 251.</summary>
    [Fact]
    public async Task Job11_AutoRenew()
    {
        RegistrarDomain domain = await RegisteredAsync("job11-autorenew.com");

        // The first call completes, so a domain registered through RegisteredAsync starts with
        // auto-renewal off. Each repeat draws 250 or 251.
        PanelOperationOutcome[] outcomes =
        [
            (await _plugin.SetAutoRenewAsync(new(_connection, domain, true), default)).Outcome,
            (await _plugin.SetAutoRenewAsync(new(_connection, domain, true), default)).Outcome,
            (await _plugin.SetAutoRenewAsync(new(_connection, domain, false), default)).Outcome,
            (await _plugin.SetAutoRenewAsync(new(_connection, domain, false), default)).Outcome,
        ];

        Assert.Equal([Completed, AlreadyDone, Completed, AlreadyDone], outcomes);
    }

    [Fact]
    public async Task Job12_WhoisPrivacy()
    {
        RegistrarDomain domain = await RegisteredAsync("job12-privacy.com");

        // The account answers addPrivacy with 300 even when privacy is already on, unlike lock and
        // auto-renewal. AlreadyDone on the second call therefore rests on the plug-in reading the
        // current state.
        PanelOperationOutcome[] outcomes =
        [
            (await _plugin.SetWhoisPrivacyAsync(new(_connection, domain, true), default)).Outcome,
            (await _plugin.SetWhoisPrivacyAsync(new(_connection, domain, true), default)).Outcome,
            (await _plugin.SetWhoisPrivacyAsync(new(_connection, domain, false), default)).Outcome,
        ];

        Assert.Equal([Completed, AlreadyDone, Completed], outcomes);
    }

    [Fact]
    public async Task Job13_GetContact()
    {
        RegistrarDomain domain = await RegisteredAsync("job13-contact.com");

        var contact = await _plugin.GetContactAsync(new(_connection, domain), default);

        // The registration stored Ada for all four roles, so the contact read back must equal it
        // exactly.
        Assert.Equal((Completed, Ada), (contact.Outcome, contact.Value));
    }

    [Fact]
    public async Task Job14_SetContact()
    {
        RegistrarDomain domain = await RegisteredAsync("job14-contact.com");
        // This contact gives its phone only as a country code and a number. It reads back as the
        // single joined phone +1.2025550123 with no separate number.
        RegistrarContact grace = Ada with { FirstName = "Grace", LastName = "Hopper", Phone = null, PhoneNumber = new("1", "2025550123") };
        RegistrarRoleContacts roles = new(Admin: Ada, Technical: null, Billing: null);

        var replaced = await _plugin.SetContactAsync(new(_connection, domain, grace, roles, NoExtras), default);
        var read = await _plugin.GetContactAsync(new(_connection, domain), default);
        // Sending the same registrant again, even with no separate role contacts, must give
        // AlreadyDone.
        var again = await _plugin.SetContactAsync(new(_connection, domain, grace, RegistrarRoleContacts.None, NoExtras), default);
        // The account only checks that an email is present, so refusing the display-name form as
        // ContactDetailsRejected falls to the plug-in.
        var rejected = await _plugin.SetContactAsync(
            new(_connection, domain, grace with { Email = "Grace <grace@example.org>" }, roles, NoExtras), default);

        Assert.Equal(Completed, replaced.Outcome);
        Assert.Equal(grace with { Phone = "+1.2025550123", PhoneNumber = null }, read.Value);
        Assert.Equal(AlreadyDone, again.Outcome);
        Assert.Equal(RegistrarRefusalReason.ContactDetailsRejected, rejected.Reason);
    }

    [Fact]
    public async Task Job15_ListDnsRecords()
    {
        RegistrarDomain domain = await RegisteredAsync("job15-dns.com");
        // An MX record at the apex, sent with an empty host and a mixed-case value. The account
        // stores an apex record under the domain's full name.
        await _plugin.AddDnsRecordAsync(new(_connection, domain, new(null, RegistrarDnsRecordType.Mx, "", "Mail.Job15-dns.com", 3600, 5)), default);

        var listed = await _plugin.GetDnsRecordsAsync(new(_connection, domain), default);
        var unknown = await _plugin.GetDnsRecordsAsync(new(_connection, new("never-registered.com")), default);

        RegistrarDnsRecord mx = Assert.Single(listed.Value!);
        // The test expects host @, a lowercased value and the distance as priority 5. The account
        // itself stores rrvalue as sent and names the host in full.
        Assert.Equal((RegistrarDnsRecordType.Mx, "@", "mail.job15-dns.com", 3600, (int?)5), (mx.Type, mx.Host, mx.Value, mx.Ttl, mx.Priority));
        Assert.NotNull(mx.Id);
        Assert.Equal(NotFound, unknown.Outcome);
    }

    [Fact]
    public async Task Job16_AddDnsRecord()
    {
        RegistrarDomain domain = await RegisteredAsync("job16-dns.com");
        RegistrarDnsRecord record = new(null, RegistrarDnsRecordType.A, "www", "192.0.2.10", 3600, null);

        var added = await _plugin.AddDnsRecordAsync(new(_connection, domain, record), default);
        var again = await _plugin.AddDnsRecordAsync(new(_connection, domain, record with { Host = "WWW." }), default);
        // SRV is not among the account's record types and would draw code 107, yet the test
        // expects NotSupported rather than a refusal.
        var unmanaged = await _plugin.AddDnsRecordAsync(new(_connection, domain, record with { Type = RegistrarDnsRecordType.Srv }), default);
        var listed = await _plugin.GetDnsRecordsAsync(new(_connection, domain), default);

        Assert.Equal([Completed, AlreadyDone, NotSupported], new[] { added.Outcome, again.Outcome, unmanaged.Outcome });
        Assert.Equal(record, Assert.Single(listed.Value!) with { Id = null });
    }

    [Fact]
    public async Task Job17_UpdateDnsRecord()
    {
        RegistrarDomain domain = await RegisteredAsync("job17-dns.com");
        RegistrarDnsRecord current = new(null, RegistrarDnsRecordType.Txt, "@", "v=spf1 -all", 3600, null);
        await _plugin.AddDnsRecordAsync(new(_connection, domain, current), default);
        RegistrarDnsRecord listed = Assert.Single((await _plugin.GetDnsRecordsAsync(new(_connection, domain), default)).Value!);
        RegistrarDnsRecord updated = current with { Value = "v=spf1 mx -all", Ttl = 7200 };

        var changed = await _plugin.UpdateDnsRecordAsync(new(_connection, domain, listed, updated), default);
        var again = await _plugin.UpdateDnsRecordAsync(new(_connection, domain, listed, updated), default);
        // An id the account does not hold draws its refusal 261, which the test expects as
        // InvalidRequest.
        var unknown = await _plugin.UpdateDnsRecordAsync(
            new(_connection, domain, current with { Id = "no-such-id", Value = "gone" }, updated with { Value = "other" }), default);
        var after = await _plugin.GetDnsRecordsAsync(new(_connection, domain), default);

        Assert.Equal([Completed, AlreadyDone], new[] { changed.Outcome, again.Outcome });
        Assert.Equal((Refused, RegistrarRefusalReason.InvalidRequest), (unknown.Outcome, unknown.Reason));
        // The account keeps a record's id and type across an update, so the one record left is the
        // update carrying the listed id.
        Assert.Equal(updated with { Id = listed.Id }, Assert.Single(after.Value!));
    }

    [Fact]
    public async Task Job18_DeleteDnsRecord()
    {
        RegistrarDomain domain = await RegisteredAsync("job18-dns.com");
        RegistrarDnsRecord record = new(null, RegistrarDnsRecordType.Aaaa, "v6", "2001:DB8::0001", 3600, null);
        await _plugin.AddDnsRecordAsync(new(_connection, domain, record), default);

        // The record passed has no id, so the plug-in must find the listed record by its contents.
        // The second call, with nothing left to delete, gives AlreadyDone.
        var deleted = await _plugin.DeleteDnsRecordAsync(new(_connection, domain, record), default);
        var again = await _plugin.DeleteDnsRecordAsync(new(_connection, domain, record), default);
        var listed = await _plugin.GetDnsRecordsAsync(new(_connection, domain), default);

        Assert.Equal([Completed, AlreadyDone], new[] { deleted.Outcome, again.Outcome });
        Assert.Empty(listed.Value!);
    }

    [Fact]
    public async Task Job19_Whois()
    {
        // The account lowercases the name, and moving.net must be held elsewhere in the sandbox's
        // settings; the registrar and dates come from there.
        var elsewhere = await _plugin.GetWhoisAsync(new(_connection, "Moving.NET"), default);
        var unregistered = await _plugin.GetWhoisAsync(new(_connection, "never-registered.com"), default);

        Assert.Equal(new RegistrarWhois("Other Registrar, Inc.", "", new(new DateTime(2019, 6, 15)), new(new DateTime(2027, 6, 15))),
            elsewhere.Value);
        // The account answers registered "no" with success code 300, and the test expects that as
        // NotFound.
        Assert.Equal(NotFound, unregistered.Outcome);
    }

    [Fact]
    public async Task Job20_AddAndUpdateForwardingRule()
    {
        RegistrarDomain domain = await RegisteredAsync("job20-mail.com");

        // A full address on the domain and the bare local part name the same rule, and the account
        // lowercases that key. The target on the second call differs only in case, yet it must
        // count as the same forward, although the account stores targets as sent.
        var added = await _plugin.AddEmailForwardingRuleAsync(new(_connection, domain, new("Info@job20-mail.com", "ada@example.org")), default);
        var again = await _plugin.AddEmailForwardingRuleAsync(new(_connection, domain, new("info", "ADA@example.org")), default);
        // Replacing the target completes, because the account overwrites a rule; the same
        // replacement again is AlreadyDone.
        var updated = await _plugin.UpdateEmailForwardingRuleAsync(new(_connection, domain, new("info", "grace@example.org")), default);
        var updatedAgain = await _plugin.UpdateEmailForwardingRuleAsync(new(_connection, domain, new("info", "grace@example.org")), default);
        // An address on another domain must be refused with RejectedByProvider. The account would
        // store any address, so the refusal comes from the plug-in.
        var foreign = await _plugin.AddEmailForwardingRuleAsync(new(_connection, domain, new("info@other.com", "ada@example.org")), default);
        var unknown = await _plugin.AddEmailForwardingRuleAsync(
            new(_connection, new("never-registered.com"), new("info", "ada@example.org")), default);

        Assert.Equal([Completed, AlreadyDone, Completed, AlreadyDone],
            new[] { added.Outcome, again.Outcome, updated.Outcome, updatedAgain.Outcome });
        Assert.Equal((Refused, RegistrarRefusalReason.RejectedByProvider), (foreign.Outcome, foreign.Reason));
        Assert.Equal(NotFound, unknown.Outcome);
    }

    [Fact]
    public async Task Job21_DeleteForwardingRule()
    {
        RegistrarDomain domain = await RegisteredAsync("job21-mail.com");
        await _plugin.AddEmailForwardingRuleAsync(new(_connection, domain, new("*", "ada@example.org")), default);

        // * is the catch-all, and the full form and the bare form name the same rule. Once the
        // rule is gone, the account refuses the delete with 261, which the test expects as
        // AlreadyDone.
        var deleted = await _plugin.DeleteEmailForwardingRuleAsync(new(_connection, domain, "*@job21-mail.com"), default);
        var again = await _plugin.DeleteEmailForwardingRuleAsync(new(_connection, domain, "*"), default);

        Assert.Equal([Completed, AlreadyDone], new[] { deleted.Outcome, again.Outcome });
    }

    [Fact]
    public async Task Job22_SwitchEmailForwarding()
    {
        RegistrarDomain domain = await RegisteredAsync("job22-mail.com");

        // The account has no operation that switches forwarding as a whole, so an owned domain
        // gets NotSupported. taken.com never joins the account and gets NotFound instead, so
        // ownership is decided before support.
        var own = await _plugin.SetEmailForwardingAsync(new(_connection, domain, true), default);
        var foreign = await _plugin.SetEmailForwardingAsync(new(_connection, new("taken.com"), true), default);

        Assert.Equal(NotSupported, own.Outcome);
        Assert.Equal(NotFound, foreign.Outcome);
    }

    /// <summary>Registers the domain for a year through the plug-in, as a job's starting point.</summary>
    private async Task<RegistrarDomain> RegisteredAsync(string name)
    {
        // Each name must be new to the shared account. A second registration of the same name
        // would come back AlreadyDone and fail the Completed check below.
        var order = await _plugin.RegisterAsync(
            new(_connection, name, 1, ["ns1.example.net", "ns2.example.net"], Ada, NoExtras, false, false), default);
        Assert.Equal(Completed, order.Outcome);
        return new RegistrarDomain(name);
    }
}
