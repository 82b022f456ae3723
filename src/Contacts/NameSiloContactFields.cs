/*
 * Converts contacts between Hostpanel's RegistrarContact and NameSilo's contact fields, in both
 * directions. ToParameters checks each property and adds a named key/value pair in a fixed order.
 * It returns null at the first failure, so a partly filled list is never handed back. FromEntry
 * maps a provider JSON object back into a contact. SameDetails compares two mapped contacts field
 * by field, and it uses the same phone text that ToParameters sends. Each private helper takes the
 * growing field list, adds at most one pair and reports success as a bool.
 */
using Renrelia.Hostpanel.Plugins.NameSilo.Api;
using Hostpanel.Sdk.Plugins.Registrar;
using System.Net.Mail;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Contacts;

/// <summary>Builds the documented NameSilo contact-update field set.</summary>
internal static partial class NameSiloContactFields
{
    /// <summary>Creates NameSilo's extended-contact key set.</summary>
    public static readonly IReadOnlySet<string> ExtendedKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "usnc", "usap", "calf", "caln", "caag", "cawd", "eucs"
    };

    /// <summary>
    /// Caps each extended value and also the postal code ("zp") at 16 characters.
    /// </summary>
    private const int MaxExtendedLength = 16;

    /// <summary>Builds validated provider parameters; null means a field cannot be sent.</summary>
    public static List<KeyValuePair<string, string>>? ToParameters(RegistrarContact contact, IReadOnlyDictionary<string, string> extended)
    {
        ArgumentNullException.ThrowIfNull(contact);
        ArgumentNullException.ThrowIfNull(extended);
        var fields = new List<KeyValuePair<string, string>>();
        // The || chain short-circuits, so checking stops at the first failure. Keys are added in
        // this order: fn, ln, ad, cy, st, zp, ct, em, ph, and then cp and ad2 only when they are
        // supplied. Required fields reject blank values, while Optional fields skip them.
        if (!Required(fields, "fn", contact.FirstName, 32) || !Required(fields, "ln", contact.LastName, 32) ||
            !Required(fields, "ad", contact.Address1, 128) || !Required(fields, "cy", contact.City, 64) ||
            !Required(fields, "st", contact.State, 64) || !Required(fields, "zp", contact.PostalCode, MaxExtendedLength) ||
            !Country(fields, contact.Country) || !Email(fields, contact.Email) || !Phone(fields, contact) ||
            !Optional(fields, "cp", contact.Organization, 64) || !Optional(fields, "ad2", contact.Address2, 128))
        {
            return null;
        }
        foreach (var (key, value) in extended)
        {
            // Any key outside ExtendedKeys refuses the whole contact instead of being dropped, and
            // the ordinal comparer means "USNC" is refused too. For example, {"usnc": "C11"} adds
            // ("usnc", "C11"), a blank value adds nothing, and a 17-character value returns null.
            if (!ExtendedKeys.Contains(key) || !Optional(fields, key, value, MaxExtendedLength)) return null;
        }
        return fields;
    }

    /// <summary>Maps one live contact object into Hostpanel's contact shape.</summary>
    public static RegistrarContact? FromEntry(JsonElement entry)
    {
        var firstName = NameSiloJson.Text(entry, "first_name");
        var lastName = NameSiloJson.Text(entry, "last_name");
        var email = NameSiloJson.Text(entry, "email");
        var phone = NameSiloJson.Text(entry, "phone");
        var address = NameSiloJson.Text(entry, "address");
        var city = NameSiloJson.Text(entry, "city");
        var country = NameSiloJson.Text(entry, "country");
        // These seven fields must be present, or there is no contact. Blank company and address2
        // become null, and a missing state or zip becomes an empty string. Country is uppercased
        // to match the form that Country sends.
        if (firstName is null || lastName is null || email is null || phone is null || address is null || city is null || country is null) return null;
        return new RegistrarContact(firstName, lastName, Blank(NameSiloJson.Text(entry, "company")), email, phone, address,
            Blank(NameSiloJson.Text(entry, "address2")), city, NameSiloJson.Text(entry, "state") ?? string.Empty,
            NameSiloJson.Text(entry, "zip") ?? string.Empty, country.ToUpperInvariant());
    }

    /// <summary>Returns whether two already mapped contacts contain the same writable details.</summary>
    public static bool SameDetails(RegistrarContact left, RegistrarContact right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // Same trims both sides, treats null as empty and ignores case, so a null Organization
        // equals "  ". Phones are compared through PhoneText, so a structured number and a raw
        // phone string compare as the same dotted text.
        return Same(left.FirstName, right.FirstName) && Same(left.LastName, right.LastName) && Same(left.Organization, right.Organization)
            && Same(left.Email, right.Email) && Same(PhoneText(left), PhoneText(right)) && Same(left.Address1, right.Address1)
            && Same(left.Address2, right.Address2) && Same(left.City, right.City) && Same(left.State, right.State)
            && Same(left.PostalCode, right.PostalCode) && Same(left.Country, right.Country);
    }

    /// <summary>Compares two provider strings case-insensitively after trimming transport whitespace.</summary>
    private static bool Same(string? left, string? right) => string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Maps blank provider text to <c>null</c>.</summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>Adds one required text field after syntax validation.</summary>
    private static bool Required(List<KeyValuePair<string, string>> fields, string name, string? value, int maxLength)
    {
        var text = value?.Trim();
        // The trimmed text is what gets sent, so "  Ann " is added as "Ann". It must be non-empty,
        // no longer than maxLength and free of control characters.
        if (string.IsNullOrEmpty(text) || text.Length > maxLength || text.Any(char.IsControl)) return false;
        fields.Add(new(name, text));
        return true;
    }

    /// <summary>Adds one optional text field after validating any supplied value.</summary>
    private static bool Optional(List<KeyValuePair<string, string>> fields, string name, string? value, int maxLength)
        => string.IsNullOrWhiteSpace(value) || Required(fields, name, value, maxLength);

    /// <summary>Adds one two-letter ISO country code.</summary>
    private static bool Country(List<KeyValuePair<string, string>> fields, string? country)
    {
        // Trimming and uppercasing come before the pattern check, so " us " is sent as "US", while
        // "USA" or "U1" fails.
        var text = country?.Trim().ToUpperInvariant();
        if (text is null || !CountryCode().IsMatch(text)) return false;
        fields.Add(new("ct", text));
        return true;
    }

    /// <summary>Adds one canonical email address.</summary>
    private static bool Email(List<KeyValuePair<string, string>> fields, string? email)
    {
        var text = email?.Trim();
        return string.IsNullOrEmpty(text) || !MailAddress.TryCreate(text, out var address) || !string.Equals(address.Address, text, StringComparison.Ordinal)
            ? false : Required(fields, "em", text, 128);
    }

    /// <summary>Returns the contact's dotted NameSilo telephone text.</summary>
    private static string PhoneText(RegistrarContact contact) => contact.PhoneNumber?.ToEpp() ?? contact.Phone ?? string.Empty;

    /// <summary>Adds one NameSilo dotted telephone number.</summary>
    private static bool Phone(List<KeyValuePair<string, string>> fields, RegistrarContact contact)
    {
        // PhoneText prefers the structured number's ToEpp() form and falls back to the raw Phone
        // string. The pattern needs a plus sign, a country code of 1 to 3 digits, a dot and 4 to
        // 14 digits. For example, "+1.5555551234" passes and "+1 555 555" fails.
        var text = PhoneText(contact).Trim();
        return PhoneNumber().IsMatch(text) && Required(fields, "ph", text, 32);
    }

    /// <summary>Matches one uppercase ISO 3166-1 alpha-2 code.</summary>
    [GeneratedRegex("^[A-Z]{2}$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex CountryCode();

    /// <summary>Matches one NameSilo dotted telephone number.</summary>
    [GeneratedRegex(@"^\+[0-9]{1,3}\.[0-9]{4,14}$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex PhoneNumber();
}
