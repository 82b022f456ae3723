using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.NameSilo.Api;
using Renrelia.Hostpanel.Plugins.NameSilo.Domains;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Contacts;

/// <summary>Reads and replaces the registrant, administrative, technical, and billing contacts of a registered domain.</summary>
/// <remarks><para>NameSilo keeps one registrant contact per domain; the other three roles are separate contact records that are associated to the domain in one <c>contactDomainAssociate</c> call.</para>
/// <para>A contact whose details cannot be turned into request parameters is reported as a refusal instead of silently dropping part of the contact.</para>
/// <para>Requests include the NameSilo API key, so failures are logged with only the operation and its outcome code.</para></remarks>
internal sealed class NameSiloContactService
{
    private readonly NameSiloClient _client;
    private readonly NameSiloDomainLookup _lookup;
    private readonly ILogger _logger;

    /// <summary>Creates the service.</summary>
    /// <param name="client">The NameSilo API client.</param>
    /// <param name="lookup">The resolver from a domain name to its NameSilo registration record.</param>
    /// <param name="logger">The diagnostics sink.</param>
    public NameSiloContactService(NameSiloClient client, NameSiloDomainLookup lookup, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(lookup);
        ArgumentNullException.ThrowIfNull(logger);

        _client = client;
        _lookup = lookup;
        _logger = logger;
    }

    /// <summary>Returns the registrant contact NameSilo holds for a domain.</summary>
    /// <remarks>The registrant contact is resolved from the domain record rather than named in the request; a domain record that does not name one, or whose contact cannot be read, is reported as a refusal rather than a not-found, so a missing contact record is never mistaken for a missing domain.</remarks>
    /// <param name="context">The domain, its connection, and ambient cancellation.</param>
    /// <param name="ct">Propagates cancellation.</param>
    public async Task<ValueResult<RegistrarContact, RegistrarRefusalReason>> GetContactAsync(
        RegistrarDomainContext context, CancellationToken ct)
    {
        // Normalize returns null for a name that cannot be a NameSilo domain. That case is
        // reported as not found, and no request is sent.
        string? name = NameSiloDomainName.Normalize(context.Domain.Name);
        if (name is null)
        {
            return ValueResult<RegistrarContact, RegistrarRefusalReason>.NotFound();
        }

        NameSiloDomainInfo? domain = await _lookup.FindAsync(context.Connection, name, ct).ConfigureAwait(false);
        if (domain is null)
        {
            return ValueResult<RegistrarContact, RegistrarRefusalReason>.NotFound();
        }

        // A record with no registrant id and a contactList that fails or has no matching entry
        // both leave this null. Both end as ContactNotFound.
        RegistrarContact? registrant = domain.RegistrantContactId is null
            ? null
            : await ReadProfileAsync(context.Connection, domain.RegistrantContactId, ct).ConfigureAwait(false);

        return registrant is null
            ? ValueResult<RegistrarContact, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.ContactNotFound)
            : ValueResult<RegistrarContact, RegistrarRefusalReason>.Done(registrant);
    }

    /// <summary>Replaces a domain's contacts with one set of details for every role.</summary>
    /// <remarks><para>Every role takes the contact the request names for it, or the registrant when it names none. Each distinct contact is added as a new NameSilo contact profile once, and all four roles are then associated to the domain in one call.</para>
    /// <para>A contact whose details cannot be written is refused before anything is sent. When the request names no additional roles and the current registrant already has the requested details, the change is reported as already done without reaching the registrar.</para></remarks>
    /// <param name="context">The domain, the new registrant, any additional roles, and ambient cancellation.</param>
    /// <param name="ct">Propagates cancellation.</param>
    public async Task<OperationResult<RegistrarRefusalReason>> SetContactAsync(
        RegistrarContactContext context, CancellationToken ct)
    {
        string? name = NameSiloDomainName.Normalize(context.Domain.Name);
        if (name is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        RegistrarContact registrant = context.Contact;
        // The keys are sent as the parameter names of contactDomainAssociate, so they must keep
        // the spelling the API reads.
        Dictionary<string, RegistrarContact> roles = new(StringComparer.Ordinal)
        {
            ["registrant"] = registrant,
            ["administrative"] = context.RoleContacts.AdminOr(registrant),
            ["technical"] = context.RoleContacts.TechnicalOr(registrant),
            ["billing"] = context.RoleContacts.BillingOr(registrant),
        };

        // Every role is checked before the lookup or any contactAdd. A rejected contact therefore
        // leaves nothing added at the registrar.
        foreach (RegistrarContact contact in roles.Values)
        {
            if (NameSiloContactFields.ToParameters(contact, context.ExtendedAttributes) is null)
            {
                return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.ContactDetailsRejected);
            }
        }

        NameSiloDomainInfo? domain = await _lookup.FindAsync(context.Connection, name, ct).ConfigureAwait(false);
        if (domain is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        // When this is null, the no-op check below cannot succeed and the contacts are always
        // replaced.
        RegistrarContact? current = domain.RegistrantContactId is null
            ? null
            : await ReadProfileAsync(context.Connection, domain.RegistrantContactId, ct).ConfigureAwait(false);

        // This only applies without role contacts. Otherwise the other three roles may differ from
        // the registrant, so comparing the registrant alone proves nothing.
        if (current is not null && context.RoleContacts == RegistrarRoleContacts.None
            && NameSiloContactFields.SameDetails(current, registrant))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // The list grows to five entries: the domain plus the four roles.
        List<KeyValuePair<string, string>> association = new(1) { new("domain", name) };

        // Reference equality means each distinct contact object gets one contactAdd, and roles
        // that defaulted to the registrant reuse its id. Example: with no role contacts there is
        // one contactAdd and four association entries with the same id. Two objects with equal
        // details still get two profiles.
        Dictionary<RegistrarContact, string> created = new(ReferenceEqualityComparer.Instance);
        foreach ((string role, RegistrarContact contact) in roles)
        {
            if (!created.TryGetValue(contact, out string? contactId))
            {
                contactId = await AddProfileAsync(context.Connection, contact, context.ExtendedAttributes, ct)
                    .ConfigureAwait(false);
                // Returning here skips the association, so the domain keeps its current contacts.
                // Profiles added for earlier roles are not associated.
                if (contactId is null)
                {
                    return OperationResult<RegistrarRefusalReason>.Refused(
                        RegistrarRefusalReason.ContactDetailsRejected);
                }

                created[contact] = contactId;
            }

            association.Add(new KeyValuePair<string, string>(role, contactId));
        }

        NameSiloReply reply = await _client
            .SendAsync(context.Connection, "contactDomainAssociate", association, ct)
            .ConfigureAwait(false);
        if (reply.IsSuccess)
        {
            return OperationResult<RegistrarRefusalReason>.Done();
        }

        // Only the operation and code are logged, because the request carried the API key.
        _logger.LogWarning(
            "NameSilo {Operation} refused with code {Code}", "contactDomainAssociate", reply.Code);
        return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.ContactDetailsRejected);
    }

    /// <summary>
    /// Returns the contact whose contact_id matches exactly. Returns null when contactList is
    /// refused or no entry matches.
    /// </summary>
    private async Task<RegistrarContact?> ReadProfileAsync(
        RegistrarConnection connection, string contactId, CancellationToken ct)
    {
        IReadOnlyList<KeyValuePair<string, string>> parameters =
            new[] { new KeyValuePair<string, string>("contact_id", contactId) };

        NameSiloReply reply =
            await _client.SendAsync(connection, "contactList", parameters, ct).ConfigureAwait(false);
        if (!reply.IsSuccess)
        {
            _logger.LogWarning("NameSilo {Operation} refused with code {Code}", "contactList", reply.Code);
            return null;
        }

        // Items accepts contactList's contact group as an array or as a single object.
        System.Text.Json.JsonElement match = NameSiloJson.Items(reply.Body, "contact").FirstOrDefault(
            item => string.Equals(
                NameSiloJson.Text(item, "contact_id"), contactId, StringComparison.Ordinal));
        // FirstOrDefault yields an Undefined element when nothing matches, which is why the kind
        // is checked rather than null.
        return match.ValueKind == System.Text.Json.JsonValueKind.Object
            ? NameSiloContactFields.FromEntry(match)
            : null;
    }

    /// <summary>
    /// Returns the new profile's id. Returns null when the details cannot be turned into
    /// parameters, the API refuses, or the reply carries no id.
    /// </summary>
    private async Task<string?> AddProfileAsync(
        RegistrarConnection connection, RegistrarContact contact,
        IReadOnlyDictionary<string, string> extended, CancellationToken ct)
    {
        List<KeyValuePair<string, string>>? parameters = NameSiloContactFields.ToParameters(contact, extended);
        if (parameters is null)
        {
            return null;
        }

        NameSiloReply reply = await _client.SendAsync(connection, "contactAdd", parameters, ct).ConfigureAwait(false);
        // A success reply with a blank or missing contact_id counts as a refusal. The log then
        // shows code 300.
        string? contactId = reply.IsSuccess ? NameSiloJson.Text(reply.Body, "contact_id") : null;
        if (string.IsNullOrWhiteSpace(contactId))
        {
            _logger.LogWarning("NameSilo {Operation} refused with code {Code}", "contactAdd", reply.Code);
            return null;
        }

        return contactId;
    }
}
