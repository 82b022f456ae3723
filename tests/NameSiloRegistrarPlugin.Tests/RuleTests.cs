/*
 * Calls the plug-in's static helpers directly, with no transport, to pin the checks and tidying
 * each applies before anything is sent: contact fields, DNS records and listing entries,
 * nameserver sets, domain names and forwarding addresses. Each helper refuses input by returning
 * null, so most assertions test one broken variant of a known good value. The with expressions
 * change exactly one field from the shared bases, so each refusal traces to a single rule.
 */
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.NameSilo.Contacts;
using Renrelia.Hostpanel.Plugins.NameSilo.Dns;
using Renrelia.Hostpanel.Plugins.NameSilo.Domains;
using Renrelia.Hostpanel.Plugins.NameSilo.Forwarding;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Tests;

/// <summary>The rules the jobs rest on: what the plug-in accepts, tidies and refuses before anything is sent.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// The country is lower case so the expected ct=GB shows the helper upper-cases it.
    /// </summary>
    private static readonly RegistrarContact Ada = new(
        "Ada", "Lovelace", null, "ada@example.org", "+44.2071234567", "1 Street", null, "London", "London", "N1", "gb");

    private static readonly Dictionary<string, string> NoExtras = [];

    [Fact]
    public void ContactFieldsAreCheckedAndWritten()
    {
        // The phone is given as a country code and number pair, written as +1.2025550123, and an
        // all-blank organization is left out rather than sent.
        List<KeyValuePair<string, string>>? fields = NameSiloContactFields.ToParameters(
            Ada with { PhoneNumber = new("1", "2025550123"), Organization = "  " }, new Dictionary<string, string> { ["usnc"] = "C12" });

        // The expected list fixes the output order, shows the null second address line is omitted,
        // and puts the extra usnc last.
        Assert.Equal(
            ["fn=Ada", "ln=Lovelace", "ad=1 Street", "cy=London", "st=London", "zp=N1", "ct=GB", "em=ada@example.org", "ph=+1.2025550123", "usnc=C12"],
            fields!.Select(field => field.Key + "=" + field.Value));
        // Refusals, one rule each: a 33-character first name, a line break, a phone with spaces,
        // an email with a display name, a three-letter country, an extra key in the wrong case,
        // and a 17-character extra value.
        Assert.Null(NameSiloContactFields.ToParameters(Ada with { FirstName = new string('a', 33) }, NoExtras));
        Assert.Null(NameSiloContactFields.ToParameters(Ada with { City = "Lon\ndon" }, NoExtras));
        Assert.Null(NameSiloContactFields.ToParameters(Ada with { Phone = "+44 20 7123 4567" }, NoExtras));
        Assert.Null(NameSiloContactFields.ToParameters(Ada with { Email = "Ada <ada@example.org>" }, NoExtras));
        Assert.Null(NameSiloContactFields.ToParameters(Ada with { Country = "GBR" }, NoExtras));
        Assert.Null(NameSiloContactFields.ToParameters(Ada, new Dictionary<string, string> { ["USNC"] = "C12" }));
        Assert.Null(NameSiloContactFields.ToParameters(Ada, new Dictionary<string, string> { ["usnc"] = new string('x', 17) }));
    }

    [Fact]
    public void DnsRecordsAreNormalizedOrRefused()
    {
        // The base record has a padded mixed-case host with a trailing dot and a priority, so the
        // first check shows the host trimmed, lowered and undotted and the priority cleared for an
        // A record.
        RegistrarDnsRecord a = new("7", RegistrarDnsRecordType.A, " WWW.Shop. ", "192.0.2.1", 3600, 10);

        Assert.Equal(a with { Host = "www.shop", Priority = null }, NameSiloDnsRecords.Normalize(a));
        Assert.Equal("@", NameSiloDnsRecords.Normalize(a with { Host = "" })!.Host);
        Assert.Equal("*.cdn", NameSiloDnsRecords.Normalize(a with { Host = "*.cdn" })!.Host);
        // AAAA values come back in canonical form, so 2001:DB8::0001 becomes 2001:db8::1, while
        // TXT values are only trimmed and keep their case.
        Assert.Equal("2001:db8::1", NameSiloDnsRecords.Normalize(a with { Type = RegistrarDnsRecordType.Aaaa, Value = "2001:DB8::0001" })!.Value);
        Assert.Equal("Keep Case", NameSiloDnsRecords.Normalize(a with { Type = RegistrarDnsRecordType.Txt, Value = " Keep Case " })!.Value);
        // Refused: a host starting with a hyphen, a zero TTL, an IPv6 value on an A record, MX
        // with no priority or with 65536, and the NS type.
        Assert.Null(NameSiloDnsRecords.Normalize(a with { Host = "-bad" }));
        Assert.Null(NameSiloDnsRecords.Normalize(a with { Ttl = 0 }));
        Assert.Null(NameSiloDnsRecords.Normalize(a with { Value = "2001:db8::1" }));
        Assert.Null(NameSiloDnsRecords.Normalize(a with { Type = RegistrarDnsRecordType.Mx, Value = "mail.example.com", Priority = null }));
        Assert.Null(NameSiloDnsRecords.Normalize(a with { Type = RegistrarDnsRecordType.Mx, Value = "mail.example.com", Priority = 65536 }));
        Assert.Null(NameSiloDnsRecords.Normalize(a with { Type = RegistrarDnsRecordType.Ns }));

        using JsonDocument listing = JsonDocument.Parse("""
            [{"record_id":"1","type":"CNAME","host":"Blog.Example.com","value":"Example.com.","ttl":"3600"},
             {"record_id":"2","type":"NS","host":"example.com","value":"ns1.example.net","ttl":3600},
             {"record_id":"3","type":"A","host":"other.net","value":"192.0.2.1"}]
            """);
        // Entries are read against the zone example.com: the first, with a string TTL and
        // mixed-case zone-qualified host, becomes host blog and value example.com without its dot;
        // the NS entry yields null, as does the third, whose host lies outside the zone and which
        // has no ttl.
        RegistrarDnsRecord?[] read = listing.RootElement.EnumerateArray().Select(entry => NameSiloDnsRecords.FromEntry(entry, "example.com")).ToArray();
        Assert.Equal([new RegistrarDnsRecord("1", RegistrarDnsRecordType.Cname, "blog", "example.com", 3600, null), null, null], read);
    }

    [Fact]
    public void NameserverSetsHoldTwoToThirteenDistinctHosts()
    {
        // Names are lowered and lose the trailing dot before duplicates are dropped, so three
        // inputs give two names.
        Assert.Equal(["ns1.example.net", "ns2.example.net"], NameSiloNameservers.Normalize(["NS1.example.net.", "ns2.example.net", "ns1.example.net"]));
        // Two spellings of one host collapse to a single name, which is below the minimum of two.
        Assert.Null(NameSiloNameservers.Normalize(["ns1.example.net", "NS1.Example.net"]));
        // Fourteen names exceed the thirteen allowed.
        Assert.Null(NameSiloNameservers.Normalize(Enumerable.Range(1, 14).Select(n => $"ns{n}.example.net").ToList()));
        Assert.Null(NameSiloNameservers.Normalize(["ns1.example.net", "localhost"]));
        // SameSet ignores order but not membership.
        Assert.True(NameSiloNameservers.SameSet(["a.example.net", "b.example.net"], ["b.example.net", "a.example.net"]));
        Assert.False(NameSiloNameservers.SameSet(["a.example.net", "b.example.net"], ["a.example.net", "c.example.net"]));
        // Parameters are numbered from ns1 in the order given.
        Assert.Equal(["ns1=a.example.net", "ns2=b.example.net"],
            NameSiloNameservers.ToParameters(["a.example.net", "b.example.net"]).Select(pair => pair.Key + "=" + pair.Value));
    }

    [Fact]
    public void DomainNamesAreKeyedAsLowerCaseAscii()
    {
        // Kept: padding, case and trailing dot are removed, and the non-ASCII label becomes its
        // xn-- form. Refused: a single label, empty name, empty label, leading hyphen, underscore,
        // a 64-character label, and four 63-character labels plus .com, 259 characters in all.
        string[] names =
        [
            " Example.COM. ", "bücher.de", "localhost", "", "a..com", "-a.com", "under_score.com", new string('a', 64) + ".com",
            string.Join('.', Enumerable.Repeat(new string('a', 63), 4)) + ".com",
        ];

        Assert.Equal(["example.com", "xn--bcher-kva.de", null, null, null, null, null, null, null],
            names.Select(NameSiloDomainName.Normalize));
    }

    [Fact]
    public void ForwardingAddressesStayOnTheDomain()
    {
        // LocalPart accepts a full address on the domain or a bare local part and returns it
        // lowered; the wildcard * is kept.
        Assert.Equal("info", NameSiloForwardingAddress.LocalPart(" Info@Example.com ", "example.com"));
        Assert.Equal("sales.team+eu", NameSiloForwardingAddress.LocalPart("Sales.Team+EU", "example.com"));
        Assert.Equal("*", NameSiloForwardingAddress.LocalPart("*@example.com", "example.com"));
        // An address whose domain only begins with the zone name is refused, as are spaces and a
        // blank input.
        Assert.Null(NameSiloForwardingAddress.LocalPart("info@example.com.evil.net", "example.com"));
        Assert.Null(NameSiloForwardingAddress.LocalPart("in fo", "example.com"));
        Assert.Null(NameSiloForwardingAddress.LocalPart(" ", "example.com"));
        // Destination trims a plain address but refuses a display-name form and a value with no @.
        Assert.Equal("ada@example.org", NameSiloForwardingAddress.Destination(" ada@example.org "));
        Assert.Null(NameSiloForwardingAddress.Destination("Ada <ada@example.org>"));
        Assert.Null(NameSiloForwardingAddress.Destination("ada"));
    }
}
