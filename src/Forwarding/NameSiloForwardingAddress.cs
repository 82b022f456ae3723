using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Forwarding;

/// <summary>
/// Checks forwarding addresses: a source is kept as a bare, lower-case local part, and a destination as the mailbox given.
/// </summary>
internal static partial class NameSiloForwardingAddress
{
    private const string CatchAll = "*";

    /// <summary>
    /// The longest RFC 5321 address.
    /// </summary>
    private const int MaxAddressLength = 254;

    /// <summary>
    /// The local part a source is kept under, or null when the source is empty, belongs to another domain, or is not a valid
    /// local part. Both a bare local part and a full address on the domain are accepted.
    /// </summary>
    public static string? LocalPart(string? source, string domain)
    {
        // Case is folded here, so "Info" and "info" are the same source.
        string? value = source?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // The domain is whatever follows the last "@". It must match the normalized domain
        // exactly.
        int at = value.LastIndexOf('@');
        if (at >= 0)
        {
            if (!string.Equals(value[(at + 1)..], domain, StringComparison.Ordinal))
            {
                return null;
            }

            value = value[..at];
        }

        // The catch-all "*" is allowed alongside ordinary local parts of 1 to 64 characters.
        return value == CatchAll || Local().IsMatch(value) ? value : null;
    }

    /// <summary>
    /// The destination, or null when it is not a plain mailbox address. It is checked against what was given rather than
    /// normalized.
    /// </summary>
    public static string? Destination(string? destination)
    {
        string? value = destination?.Trim();
        return value is { Length: > 0 and <= MaxAddressLength } && MailAddress.TryCreate(value, out var address)
            && string.Equals(address.Address, value, StringComparison.Ordinal)
            ? value
            : null;
    }

    [GeneratedRegex(@"^[a-z0-9._+-]{1,64}$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    private static partial Regex Local();
}
