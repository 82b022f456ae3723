/*
 * Lists, adds, updates and deletes DNS records in one NameSilo zone through NameSiloClient
 * operations. Each public method first normalizes the domain name. Each write method also checks
 * that the record type is managed, normalizes the record and lists the zone's live records. It
 * uses that listing to decide whether the change is already in effect before sending exactly one
 * provider change. ListAsync and ChangeAsync turn provider replies into Hostpanel results, and
 * after a failed listing the domain lookup decides between not found and failure.
 */
using Renrelia.Hostpanel.Plugins.NameSilo.Api;
using Renrelia.Hostpanel.Plugins.NameSilo.Domains;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Dns;

/// <summary>Reads and changes one NameSilo zone's managed DNS records.</summary>
internal sealed class NameSiloDnsService
{
    private readonly NameSiloClient _client;
    private readonly NameSiloDomainLookup _lookup;
    private readonly ILogger _logger;

    /// <summary>Creates <c>NameSiloDnsService</c>.</summary>
    public NameSiloDnsService(NameSiloClient client, NameSiloDomainLookup lookup, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(lookup);
        ArgumentNullException.ThrowIfNull(logger);
        _client = client;
        _lookup = lookup;
        _logger = logger;
    }

    /// <summary>Lists the zone's Hostpanel-managed records.</summary>
    public async Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> GetDnsRecordsAsync(RegistrarDomainContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        // A name that does not normalize is reported as NotFound, and no provider call is made.
        return domain is null ? ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.NotFound()
            : await ListAsync(context.Connection, domain, ct).ConfigureAwait(false);
    }

    /// <summary>Creates one managed record exactly once.</summary>
    public async Task<OperationResult<RegistrarRefusalReason>> AddDnsRecordAsync(RegistrarDnsRecordContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null) return OperationResult<RegistrarRefusalReason>.NotFound();
        // An unmanaged type gives NotSupported before normalization is tried. A managed record
        // that fails normalization is InvalidRequest instead.
        if (!NameSiloDnsRecords.IsManaged(context.Record.Type)) return OperationResult<RegistrarRefusalReason>.NotSupported();
        var record = NameSiloDnsRecords.Normalize(context.Record);
        if (record is null) return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidRequest);
        var listed = await ListAsync(context.Connection, domain, ct).ConfigureAwait(false);
        // A failed listing, either NotFound or Refused, is passed on with its outcome and reason
        // unchanged.
        if (listed.Value is not { } existing) return ToOperation(listed);
        // If a live record already has the same content, AlreadyDone is returned, so repeating an
        // add does not create a duplicate.
        if (existing.Any(current => NameSiloDnsRecords.SameContent(current, record, true))) return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        // Sends the domain and the provider type name, followed by the record's content
        // parameters.
        var parameters = new List<KeyValuePair<string, string>> { new("domain", domain), new("rrtype", NameSiloDnsRecords.TypeName(record.Type)) };
        parameters.AddRange(NameSiloDnsRecords.ContentParameters(record));
        return await ChangeAsync(context.Connection, "dnsAddRecord", parameters, ct).ConfigureAwait(false);
    }

    /// <summary>Updates one managed record exactly once.</summary>
    public async Task<OperationResult<RegistrarRefusalReason>> UpdateDnsRecordAsync(RegistrarDnsRecordUpdateContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null) return OperationResult<RegistrarRefusalReason>.NotFound();
        if (!NameSiloDnsRecords.IsManaged(context.Current.Type) || !NameSiloDnsRecords.IsManaged(context.Updated.Type)) return OperationResult<RegistrarRefusalReason>.NotSupported();
        var current = NameSiloDnsRecords.Normalize(context.Current);
        var updated = NameSiloDnsRecords.Normalize(context.Updated);
        // Both records must normalize and keep the same type, because the update request carries
        // only rrid and content and no rrtype.
        if (current is null || updated is null || current.Type != updated.Type) return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidRequest);
        var listed = await ListAsync(context.Connection, domain, ct).ConfigureAwait(false);
        if (listed.Value is not { } existing) return ToOperation(listed);
        // This is checked before Find. If the updated content already exists, the result is
        // AlreadyDone even when the old row is still listed.
        if (existing.Any(record => NameSiloDnsRecords.SameContent(record, updated, true))) return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        // If no live row matches the id or the content, the result is InvalidRequest because there
        // is nothing to update, unlike delete.
        var id = Find(existing, current, context.Current.Id)?.Id;
        if (id is null) return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidRequest);
        var parameters = new List<KeyValuePair<string, string>> { new("domain", domain), new("rrid", id) };
        parameters.AddRange(NameSiloDnsRecords.ContentParameters(updated));
        return await ChangeAsync(context.Connection, "dnsUpdateRecord", parameters, ct).ConfigureAwait(false);
    }

    /// <summary>Deletes one managed record exactly once.</summary>
    public async Task<OperationResult<RegistrarRefusalReason>> DeleteDnsRecordAsync(RegistrarDnsRecordRemovalContext context, CancellationToken ct)
    {
        var domain = NameSiloDomainName.Normalize(context.Domain.Name);
        if (domain is null) return OperationResult<RegistrarRefusalReason>.NotFound();
        if (!NameSiloDnsRecords.IsManaged(context.Record.Type)) return OperationResult<RegistrarRefusalReason>.NotSupported();
        var record = NameSiloDnsRecords.Normalize(context.Record);
        if (record is null) return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidRequest);
        var listed = await ListAsync(context.Connection, domain, ct).ConfigureAwait(false);
        if (listed.Value is not { } existing) return ToOperation(listed);
        var id = Find(existing, record, context.Record.Id)?.Id;
        // A record that is not found among the live rows counts as already deleted, so repeating a
        // delete succeeds.
        if (id is null) return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        return await ChangeAsync(context.Connection, "dnsDeleteRecord", [new KeyValuePair<string, string>("domain", domain), new KeyValuePair<string, string>("rrid", id)], ct).ConfigureAwait(false);
    }

    /// <summary>Lists one zone and maps provider refusal to an operation reason.</summary>
    private async Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> ListAsync(RegistrarConnection connection, string domain, CancellationToken ct)
    {
        var reply = await _client.SendAsync(connection, "dnsListRecords", [new KeyValuePair<string, string>("domain", domain)], ct).ConfigureAwait(false);
        if (reply.IsSuccess)
        {
            // Entries that FromEntry cannot map come back as null, and OfType drops them, so the
            // list holds only readable records.
            return ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.Done(NameSiloJson.Items(reply.Body, "resource_record")
                .Select(entry => NameSiloDnsRecords.FromEntry(entry, domain)).OfType<RegistrarDnsRecord>().ToList());
        }
        _logger.LogWarning("NameSilo {Operation} refused with code {Code}", "dnsListRecords", reply.Code);
        // The provider's refusal code is only logged. The lookup then decides the result: a
        // missing domain gives NotFound, and an existing domain gives OperationFailed.
        var missing = await _lookup.FindAsync(connection, domain, ct).ConfigureAwait(false) is null;
        return missing ? ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.NotFound()
            : ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.OperationFailed);
    }

    /// <summary>Sends one authoritative change and maps provider refusal.</summary>
    private async Task<OperationResult<RegistrarRefusalReason>> ChangeAsync(RegistrarConnection connection, string operation, IReadOnlyList<KeyValuePair<string, string>> parameters, CancellationToken ct)
    {
        var reply = await _client.SendAsync(connection, operation, parameters, ct).ConfigureAwait(false);
        if (reply.IsSuccess) return OperationResult<RegistrarRefusalReason>.Done();
        _logger.LogWarning("NameSilo {Operation} refused with code {Code}", operation, reply.Code);
        // Every refused change is reported as InvalidRequest, whatever code the provider returned.
        return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidRequest);
    }

    /// <summary>Finds the live row by provider id or by complete managed content.</summary>
    private static RegistrarDnsRecord? Find(IReadOnlyList<RegistrarDnsRecord> records, RegistrarDnsRecord record, string? id)
    {
        // The id is used only when it is non-blank, and it must match exactly and
        // case-sensitively. Otherwise the first row whose content matches, compared with the false
        // flag, is returned, or null if none does.
        if (!string.IsNullOrWhiteSpace(id) && records.FirstOrDefault(existing => existing.Id == id) is { } byId) return byId;
        return records.FirstOrDefault(existing => NameSiloDnsRecords.SameContent(existing, record, false));
    }

    /// <summary>Maps a listing result using its non-terminal unknown reason.</summary>
    private static OperationResult<RegistrarRefusalReason> ToOperation(ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason> listed)
        => new(listed.Outcome, listed.Reason);
}
