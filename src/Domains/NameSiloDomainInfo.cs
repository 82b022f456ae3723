using System.Text.Json;
using Renrelia.Hostpanel.Plugins.NameSilo.Api;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Domains;

/// <summary>
/// One NameSilo domain as the account's own record sees it, read off a domain information listing.
/// </summary>
/// <param name="ExpiresAt">When the domain expires; absent when the listing did not say.</param>
/// <param name="Locked">Whether transfers are locked; absent when the listing did not say.</param>
/// <param name="Private">Whether the contact details are hidden; absent when the listing did not say.</param>
/// <param name="AutoRenew">Whether the domain renews at its own expiry; absent when the listing did not say.</param>
/// <param name="Nameservers">The domain's nameservers, ordered by their position in the listing.</param>
/// <param name="RegistrantContactId">The identifier of the contact the domain is registered to; absent when the listing did not
/// name one.</param>
internal sealed record NameSiloDomainInfo(
    DateTimeOffset? ExpiresAt,
    bool? Locked,
    bool? Private,
    bool? AutoRenew,
    IReadOnlyList<string> Nameservers,
    string? RegistrantContactId)
{
    /// <summary>
    /// Reads the domain information listing the reply carried.
    /// </summary>
    public static NameSiloDomainInfo From(JsonElement reply)
    {
        // A nameserver without a position sorts last, and the stable sort keeps ties in listing
        // order. Blank hosts are dropped. Hosts lose surrounding spaces and a trailing dot and are
        // lower-cased, so "NS1.Example.com." becomes "ns1.example.com".
        var nameservers = NameSiloJson.Items(reply, "nameservers")
            .Select(item => (Position: NameSiloJson.Integer(item, "position") ?? int.MaxValue, Host: NameSiloJson.Text(item, "nameserver")))
            .Where(item => !string.IsNullOrWhiteSpace(item.Host))
            .OrderBy(item => item.Position)
            .Select(item => item.Host!.Trim().TrimEnd('.').ToLowerInvariant())
            .ToList();

        string? registrant = null;

        // Without a contact_ids object the registrant stays absent.
        if (reply.TryGetProperty("contact_ids", out var contacts))
        {
            registrant = NameSiloJson.Text(contacts, "registrant");
        }

        // A blank registrant is stored as absent rather than as an empty identifier.
        return new NameSiloDomainInfo(
            NameSiloJson.Date(reply, "expires"),
            NameSiloJson.Flag(reply, "locked"),
            NameSiloJson.Flag(reply, "private"),
            NameSiloJson.Flag(reply, "auto_renew"),
            nameservers,
            string.IsNullOrWhiteSpace(registrant) ? null : registrant);
    }
}
