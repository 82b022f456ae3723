using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.NameSilo.Api;
using Renrelia.Hostpanel.Plugins.NameSilo.Domains;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Dns;

/// <summary>
/// Handles NameSilo DNS records. NameSilo stores rrvalue and rrdistance together and removes
/// records by their id. The host is relative to the zone with "@" meaning the zone apex, and
/// may be a wildcard written as "*.host".
/// </summary>
internal static partial class NameSiloDnsRecords
{
    public const string Apex = "@";

    private const int MaxTextLength = 2048;
    private const int MaxPriority = 65535;

    /// <summary>
    /// Only these five types are managed; records of any other type are refused by Normalize.
    /// </summary>
    private static readonly IReadOnlyDictionary<RegistrarDnsRecordType, string> TypeNames =
        new Dictionary<RegistrarDnsRecordType, string>
        {
            [RegistrarDnsRecordType.A] = "A",
            [RegistrarDnsRecordType.Aaaa] = "AAAA",
            [RegistrarDnsRecordType.Cname] = "CNAME",
            [RegistrarDnsRecordType.Mx] = "MX",
            [RegistrarDnsRecordType.Txt] = "TXT",
        };

    public static bool IsManaged(RegistrarDnsRecordType type) => TypeNames.ContainsKey(type);

    /// <summary>
    /// Throws KeyNotFoundException for an unmanaged type; check IsManaged first.
    /// </summary>
    public static string TypeName(RegistrarDnsRecordType type) => TypeNames[type];

    /// <summary>
    /// Checks and tidies a record, or returns null when NameSilo will not hold it. The host is
    /// made lower-case with the zone apex named @, the value is made lower-case for the DNS
    /// types where its case carries no meaning, and an MX priority rides separately.
    /// </summary>
    public static RegistrarDnsRecord? Normalize(RegistrarDnsRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        var host = NormalizeRelativeHost(record.Host);
        // A TTL of zero or below is refused.
        if (host is null || !IsManaged(record.Type) || record.Ttl < 1)
        {
            return null;
        }

        var value = NormalizeValue(record.Type, record.Value);
        if (value is null)
        {
            return null;
        }

        // Priority survives only on MX records; any priority on another type is dropped, so it is
        // neither compared nor sent.
        int? priority = null;
        if (record.Type == RegistrarDnsRecordType.Mx)
        {
            // An MX record needs a priority from 0 to 65535.
            if (record.Priority is not { } checkedPriority
                || checkedPriority is < 0 or > MaxPriority)
            {
                return null;
            }
            priority = checkedPriority;
        }

        return record with
        {
            Host = host,
            Value = value,
            Priority = priority,
        };
    }

    public static RegistrarDnsRecord? FromEntry(System.Text.Json.JsonElement entry, string domain)
    {
        var typeName = NameSiloJson.Text(entry, "type");
        var type = TypeNames.FirstOrDefault(pair =>
            string.Equals(pair.Value, typeName, StringComparison.OrdinalIgnoreCase)).Key;

        var id = NameSiloJson.Text(entry, "record_id");
        var host = NameSiloJson.Text(entry, "host");
        var value = NameSiloJson.Text(entry, "value");
        var ttl = NameSiloJson.Integer(entry, "ttl");

        if (!IsManaged(type) || id is null || host is null || value is null || ttl is null)
        {
            return null;
        }

        // The host is made relative before Normalize checks it, so a full name inside the zone
        // passes the relative-host pattern.
        var record = Normalize(new RegistrarDnsRecord(
            Id: id,
            Type: type,
            Host: ToRelativeHost(host, domain),
            Value: value,
            Ttl: ttl.Value,
            Priority: type == RegistrarDnsRecordType.Mx
                ? NameSiloJson.Integer(entry, "distance") : null));

        return record is null ? null : record with { Id = id };
    }

    /// <summary>True when the two records say the same thing about the same name.</summary>
    public static bool SameContent(RegistrarDnsRecord left, RegistrarDnsRecord right, bool compareTtl)
    {
        // TXT values keep their case, so they compare exactly; the other types compare ignoring
        // case.
        return left.Type == right.Type
            && string.Equals(left.Host, right.Host, StringComparison.Ordinal)
            && string.Equals(
                left.Value,
                right.Value,
                left.Type == RegistrarDnsRecordType.Txt
                    ? StringComparison.Ordinal
                    : StringComparison.OrdinalIgnoreCase)
            && left.Priority == right.Priority
            && (!compareTtl || left.Ttl == right.Ttl);
    }

    /// <summary>The host as the relative API addresses it, with the zone apex written as nothing.</summary>
    public static string ApiHost(RegistrarDnsRecord record)
    {
        // The apex "@" is sent as an empty rrhost.
        return record.Host == Apex ? string.Empty : record.Host;
    }

    /// <summary>The value, TTL and priority parameters, shared by add and update.</summary>
    public static IEnumerable<KeyValuePair<string, string>> ContentParameters(RegistrarDnsRecord record)
    {
        // rrdistance is written only when a priority is set, which after Normalize means MX only.
        yield return new("rrhost", ApiHost(record));
        yield return new("rrvalue", record.Value);
        yield return new("rrttl", record.Ttl.ToString(System.Globalization.CultureInfo.InvariantCulture));

        if (record.Priority is { } priority)
        {
            yield return new("rrdistance", priority.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    private static string ToRelativeHost(string host, string domain)
    {
        // The domain is compared ordinally, so it must already be lower-case. With domain
        // "example.com": "Mail.Example.com." gives "mail", "example.com" gives "@", and
        // "other.net" is kept whole.
        var name = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (name.Length == 0 || string.Equals(name, domain, StringComparison.Ordinal))
        {
            return Apex;
        }

        var suffix = "." + domain;
        return name.EndsWith(suffix, StringComparison.Ordinal)
            ? name[..^suffix.Length]
            : name;
    }

    private static string? NormalizeRelativeHost(string? host)
    {
        // A null, empty or blank host means the apex, not an error.
        var name = host?.Trim().TrimEnd('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(name) || name == Apex)
        {
            return Apex;
        }

        // Each label is 1 to 63 characters of letters, digits, underscore or hyphen, with no
        // hyphen at either end; a lone "*" or a "*." prefix is allowed. The input is already
        // lower-case, so the pattern needs no upper case, and a match over 100 ms throws
        // RegexMatchTimeoutException.
        return RelativeHost().IsMatch(name) ? name : null;
    }

    // NameSilo accepts rapid-DNS hosts such as "*.cdn", not only absolute domain names.
    [System.Text.RegularExpressions.GeneratedRegex(
        "^(?:\\*|(?:\\*\\.)?[a-z0-9_](?:[a-z0-9_-]{0,61}[a-z0-9_])?(?:\\.[a-z0-9_](?:[a-z0-9_-]{0,61}[a-z0-9_])?)*)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex RelativeHost();

    private static string? NormalizeValue(RegistrarDnsRecordType type, string? value)
    {
        // Values are trimmed first; an empty or blank value is refused.
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        return type switch
        {
            RegistrarDnsRecordType.A => IpAddress(text, System.Net.Sockets.AddressFamily.InterNetwork),
            RegistrarDnsRecordType.Aaaa =>
                IpAddress(text, System.Net.Sockets.AddressFamily.InterNetworkV6),
            RegistrarDnsRecordType.Cname => NameSiloDomainName.NormalizeHost(text),
            RegistrarDnsRecordType.Mx => NameSiloDomainName.NormalizeHost(text),
            RegistrarDnsRecordType.Txt => text.Length > MaxTextLength
                || text.Any(char.IsControl) ? null : text,
            _ => null,
        };
    }

    private static string? IpAddress(string value, System.Net.Sockets.AddressFamily family)
    {
        // The family check refuses an IPv4 address for AAAA and the reverse. The value is
        // rewritten in canonical form, so "2001:DB8::0001" becomes "2001:db8::1".
        return IPAddress.TryParse(value, out var address)
            && address.AddressFamily == family ? address.ToString() : null;
    }
}
