using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Domains;

/// <summary>
/// Checks a domain the way NameSilo keys it: as a lower-case ASCII name, with an internationalized name written in its ACE form.
/// </summary>
internal static partial class NameSiloDomainName
{
    /// <summary>
    /// The longest name DNS allows, with its trailing dot left off.
    /// </summary>
    private const int MaxNameLength = 253;

    private static readonly System.Globalization.IdnMapping Idn = new();

    /// <summary>
    /// The domain in the form NameSilo keys it, or null when the name cannot be written as a valid ASCII name or is a bare label
    /// without a dot.
    /// </summary>
    public static string? Normalize(string name)
    {
        // Requiring a dot rejects bare labels such as "localhost", even when they are otherwise
        // valid.
        string? domain = ToAscii(name);
        return domain is not null && domain.Contains('.', StringComparison.Ordinal) ? domain : null;
    }

    /// <summary>
    /// One nameserver's host name, checked the same way as a domain, or null when it is not a valid host name.
    /// </summary>
    public static string? NormalizeHost(string name) => Normalize(name);

    private static string? ToAscii(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        string ascii;
        try
        {
            // The trailing dot is removed before mapping, so "Example.COM." becomes "example.com".
            // Input that IdnMapping cannot convert throws ArgumentException and is treated as
            // invalid.
            ascii = Idn.GetAscii(name.Trim().TrimEnd('.')).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return null;
        }

        // Length is checked after conversion because the ACE form can be longer than the name
        // given.
        if (ascii.Length > MaxNameLength)
        {
            return null;
        }

        // Each label must be 1 to 63 characters and start and end with a letter or digit. An empty
        // label from ".." therefore fails.
        foreach (var label in ascii.Split('.'))
        {
            if (!Label().IsMatch(label))
            {
                return null;
            }
        }

        return ascii;
    }

    [GeneratedRegex(@"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    private static partial Regex Label();
}
