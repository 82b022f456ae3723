namespace Renrelia.Hostpanel.Plugins.NameSilo.Domains;

/// <summary>
/// Checks and writes a nameserver set. A domain holds two to thirteen nameservers, supplied
/// together with no hole between them.
/// </summary>
internal static class NameSiloNameservers
{
    private const int MinCount = 2;
    private const int MaxCount = 13;

    /// <summary>
    /// The hosts, lower-cased and checked, with repeats dropped. Null when the list is unusable:
    /// fewer than two, more than thirteen, or one that is not a host.
    /// </summary>
    public static IReadOnlyList<string>? Normalize(IReadOnlyList<string> nameservers)
    {
        // Throws on a null list; an empty list returns null through the count check.
        ArgumentNullException.ThrowIfNull(nameservers);

        var hosts = new List<string>();
        foreach (var nameserver in nameservers)
        {
            // One bad host rejects the whole list.
            var host = NameSiloDomainName.NormalizeHost(nameserver);
            if (host is null)
            {
                return null;
            }
            // Repeats are matched exactly after NormalizeHost, keeping first-seen order.
            if (!hosts.Contains(host, StringComparer.Ordinal))
            {
                hosts.Add(host);
            }
        }

        // Counted after repeats are dropped: two copies of one host leave one, so the list is
        // rejected.
        return hosts.Count is < MinCount or > MaxCount ? null : hosts;
    }

    /// <summary>True when the two sets name the same hosts, in any order.</summary>
    public static bool SameSet(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        // Ordinal, so hosts differing only in case count as different.
        return left.Count == right.Count
            && left.ToHashSet(StringComparer.Ordinal).SetEquals(right);
    }

    /// <summary>The parameters that submit a normalised set to the API.</summary>
    public static IEnumerable<KeyValuePair<string, string>> ToParameters(IReadOnlyList<string> nameservers)
    {
        // Index 0 becomes ns1, so three hosts give ns1, ns2 and ns3 with no gap.
        return nameservers.Select((name, index) => new KeyValuePair<string, string>(
            "ns" + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            name));
    }
}
