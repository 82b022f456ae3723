/*
 * Routes each registrar request to one of five service objects built in the constructor, all
 * sharing one NameSiloClient and one NameSiloDomainLookup. A public operation first rejects a null
 * context and then asks IsConfigured whether the connection can be used. When it can't, the
 * operation returns a PanelNotConfigured refusal as a completed task without calling the API. When
 * it can, it forwards the context and cancellation token unchanged to the matching service.
 * Cancelling a transfer and fetching the EPP code answer NotSupported without checking
 * configuration. The connection test makes a single getAccountBalance call and maps its outcome to
 * a connection result.
 */
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.NameSilo.Api;
using Renrelia.Hostpanel.Plugins.NameSilo.Configuration;
using Renrelia.Hostpanel.Plugins.NameSilo.Contacts;
using Renrelia.Hostpanel.Plugins.NameSilo.Dns;
using Renrelia.Hostpanel.Plugins.NameSilo.Domains;
using Renrelia.Hostpanel.Plugins.NameSilo.Forwarding;
using Renrelia.Hostpanel.Plugins.NameSilo.Orders;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using static Hostpanel.Sdk.Plugins.Enums.PanelConnectionOutcome;

namespace Renrelia.Hostpanel.Plugins.NameSilo;

/// <summary>
/// The registrar provider that sells, transfers, renews and manages domains through the NameSilo
/// API. The transport, the orders, the domains, the contacts, DNS and email forwarding each live in
/// focused units.
/// </summary>
public sealed class NameSiloRegistrarPlugin
    : RegistrarProviderBase,
        IRegistrarWhoisPlugin,
        IRegistrarOperationsPlugin,
        IRegistrarPlugin,
        IRegistrarEmailForwardingPlugin
{
    /// <summary>
    /// The one client every service and the connection test send through; it also decides whether a
    /// connection counts as configured.
    /// </summary>
    private readonly NameSiloClient _client;
    /// <summary>
    /// Handles availability, register, transfer, renew, the active-domain check and TLD pricing.
    /// </summary>
    private readonly NameSiloOrderService _orders;
    /// <summary>
    /// Handles outgoing transfer, nameservers, the auto-renew, privacy and lock flags, and WHOIS.
    /// </summary>
    private readonly NameSiloDomainService _domains;
    /// <summary>
    /// Reads and writes the domain contact.
    /// </summary>
    private readonly NameSiloContactService _contacts;
    /// <summary>
    /// Lists, adds, updates and deletes DNS records.
    /// </summary>
    private readonly NameSiloDnsService _dns;
    /// <summary>
    /// Toggles email forwarding and adds, updates and removes forwarding rules.
    /// </summary>
    private readonly NameSiloEmailForwardingService _forwarding;

    /// <summary>Initialises the plugin for the registrar <c>namesilo</c>, as the host constructs it.</summary>
    public NameSiloRegistrarPlugin(
        IConfiguration configuration,
        ILogger<NameSiloRegistrarPlugin> logger,
        IPanelTransport transport
    )
        : this(configuration, logger, transport, TimeProvider.System, NameSiloClientOptions.Default) { }

    /// <summary>Initialises the plugin with a chosen clock and transport options.</summary>
    internal NameSiloRegistrarPlugin(
        IConfiguration configuration,
        ILogger logger,
        IPanelTransport transport,
        TimeProvider timeProvider,
        NameSiloClientOptions options
    )
        : base(NameSiloDefaults.PluginId, configuration, logger)
    {
        // Only these three dependencies are checked here, so a missing one fails at construction
        // rather than on the first request; the configuration and logger go to the base class.
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(options);

        // The client gets the host transport, an HTTP helper built over the supplied clock, the
        // options and the logger, so tests can pass their own clock and options through the
        // internal constructor.
        _client = new NameSiloClient(transport, new PluginHttp(timeProvider), options, logger);
        // A single lookup is built over the same client and handed to all five services, so every
        // service resolves domains the same way.
        var lookup = new NameSiloDomainLookup(_client);
        _orders = new NameSiloOrderService(_client, lookup, logger);
        _domains = new NameSiloDomainService(_client, lookup, logger);
        _contacts = new NameSiloContactService(_client, lookup, logger);
        _dns = new NameSiloDnsService(_client, lookup, logger);
        _forwarding = new NameSiloEmailForwardingService(_client, lookup, logger);
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarAvailability, RegistrarRefusalReason>> CheckAvailabilityAsync(
        RegistrarAvailabilityContext context,
        CancellationToken ct
    )
    {
        // A null context throws here, and IsConfigured throws in turn if the context's Connection
        // is null.
        ArgumentNullException.ThrowIfNull(context);
        // The refusal comes back as an already completed task, so an unconfigured panel never
        // reaches the network.
        return IsConfigured(context.Connection)
            ? _orders.CheckAvailabilityAsync(context, ct)
            : Task.FromResult(
                ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Refused(
                    RegistrarRefusalReason.PanelNotConfigured
                )
            );
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(
        RegistrarRegisterContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // RefusedOrder is shared by the four order-shaped operations, so all of them return the
        // same PanelNotConfigured refusal.
        return IsConfigured(context.Connection) ? _orders.RegisterAsync(context, ct) : RefusedOrder();
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> TransferAsync(
        RegistrarTransferContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // Same gate as registration: the transfer reaches the order service only when the
        // connection is configured.
        return IsConfigured(context.Connection) ? _orders.TransferAsync(context, ct) : RefusedOrder();
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RenewAsync(
        RegistrarRenewContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // Renewal follows the same configured-or-refused pattern and hands the context on as
        // given.
        return IsConfigured(context.Connection) ? _orders.RenewAsync(context, ct) : RefusedOrder();
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> CheckDomainActiveAsync(
        RegistrarDomainContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // Answers through the order service, so the result is order-shaped rather than a plain
        // flag.
        return IsConfigured(context.Connection) ? _orders.CheckDomainActiveAsync(context, ct) : RefusedOrder();
    }

    /// <inheritdoc />
    /// <remarks>
    /// The provider does not support cancelling a transfer already filed, so it declines rather
    /// than guessing at an endpoint.
    /// </remarks>
    public Task<OperationResult<RegistrarRefusalReason>> CancelTransferAsync(
        RegistrarDomainContext context,
        CancellationToken ct
    )
    {
        // The null check still runs, so a null context throws even though the call does nothing
        // else.
        ArgumentNullException.ThrowIfNull(context);
        // Configuration is not checked, so an unconfigured panel also gets NotSupported rather
        // than PanelNotConfigured.
        return Task.FromResult(OperationResult<RegistrarRefusalReason>.NotSupported());
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> InitiateOutgoingTransferAsync(
        RegistrarDomainContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // An outgoing transfer is a domain operation here, not an order, so it goes to the domain
        // service and uses RefusedAction.
        return IsConfigured(context.Connection) ? _domains.InitiateOutgoingTransferAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    /// <remarks>
    /// The provider does not return the EPP code to the caller, so it declines rather than
    /// fabricating one.
    /// </remarks>
    public Task<ValueResult<RegistrarEppCode, RegistrarRefusalReason>> GetEppCodeAsync(
        RegistrarDomainContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // As with cancelling a transfer, the answer is NotSupported whether or not the panel is
        // configured.
        return Task.FromResult(ValueResult<RegistrarEppCode, RegistrarRefusalReason>.NotSupported());
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetNameserversAsync(
        RegistrarNameserversContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // The nameserver list travels in the context unchanged; any checks on it happen in the
        // domain service.
        return IsConfigured(context.Connection) ? _domains.SetNameserversAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetAutoRenewAsync(
        RegistrarFlagContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // The three flag setters share RegistrarFlagContext and differ only in which
        // domain-service method they call.
        return IsConfigured(context.Connection) ? _domains.SetAutoRenewAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetWhoisPrivacyAsync(
        RegistrarFlagContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        return IsConfigured(context.Connection) ? _domains.SetWhoisPrivacyAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetRegistrarLockAsync(
        RegistrarFlagContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        return IsConfigured(context.Connection) ? _domains.SetRegistrarLockAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarContact, RegistrarRefusalReason>> GetContactAsync(
        RegistrarDomainContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // GetContact returns a value, so it builds its own typed refusal instead of using
        // RefusedAction.
        return IsConfigured(context.Connection)
            ? _contacts.GetContactAsync(context, ct)
            : Task.FromResult(
                ValueResult<RegistrarContact, RegistrarRefusalReason>.Refused(
                    RegistrarRefusalReason.PanelNotConfigured
                )
            );
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetContactAsync(
        RegistrarContactContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // Writing a contact returns only success or refusal, so the shared RefusedAction applies.
        return IsConfigured(context.Connection) ? _contacts.SetContactAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> GetDnsRecordsAsync(
        RegistrarDomainContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // A refusal here carries no record list, so callers must check the result before reading
        // records.
        return IsConfigured(context.Connection)
            ? _dns.GetDnsRecordsAsync(context, ct)
            : Task.FromResult(
                ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.Refused(
                    RegistrarRefusalReason.PanelNotConfigured
                )
            );
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> AddDnsRecordAsync(
        RegistrarDnsRecordContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // Add, update and delete each take their own context type but share the same gate and
        // refusal.
        return IsConfigured(context.Connection) ? _dns.AddDnsRecordAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> UpdateDnsRecordAsync(
        RegistrarDnsRecordUpdateContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        return IsConfigured(context.Connection) ? _dns.UpdateDnsRecordAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> DeleteDnsRecordAsync(
        RegistrarDnsRecordRemovalContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        return IsConfigured(context.Connection) ? _dns.DeleteDnsRecordAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>> GetTldPricingAsync(
        RegistrarPricingContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // Pricing goes through the order service, not a separate pricing unit.
        return IsConfigured(context.Connection)
            ? _orders.GetTldPricingAsync(context, ct)
            : Task.FromResult(
                ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.Refused(
                    RegistrarRefusalReason.PanelNotConfigured
                )
            );
    }

    /// <inheritdoc />
    /// <remarks>
    /// A fixed call - the account's own balance - proves the key and the endpoint together,
    /// without probing any domain the customer has chosen.
    /// </remarks>
    public async Task<PanelConnectionTestResult> TestConnectionAsync(
        RegistrarTestConnectionContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);

        // An unconfigured connection is reported as InvalidCredentials rather than a refusal,
        // since this method returns a test result type.
        if (!IsConfigured(context.Connection))
            return PanelConnectionTestResult.Failed(InvalidCredentials);

        try
        {
            // The empty collection sends no parameters, so the call depends only on the
            // connection's key and endpoint.
            var reply = await _client.SendAsync(context.Connection, "getAccountBalance", [], ct);
            // Any successful reply counts as connected; the balance value itself is not read.
            if (reply.IsSuccess)
                return PanelConnectionTestResult.Connected();

            // Nothing is returned to the caller except the outcome, so this log line is the only
            // place the reply code is kept.
            Logger.LogWarning("NameSilo connection test refused with code {Code}", reply.Code);
            // The API answered, so it was reached; a refused balance call means the key was refused.
            // Only the reply's code is logged.
            return PanelConnectionTestResult.Failed(InvalidCredentials);
        }
        catch (Exception ex)
            when (ex is PluginHttpException or NameSiloApiException)
        {
            // Only the exception's type name is logged, not its message.
            Logger.LogWarning("NameSilo connection test could not reach the API: {Fault}", ex.GetType().Name);
            // Either exception type maps to TimedOut; any other exception type escapes the filter
            // and propagates to the caller.
            return PanelConnectionTestResult.Failed(TimedOut);
        }
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarWhois, RegistrarRefusalReason>> GetWhoisAsync(
        RegistrarWhoisContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);

        // A WHOIS lookup is served by the domain service, with the same configured check as every
        // other forwarded operation.
        return IsConfigured(context.Connection)
            ? _domains.GetWhoisAsync(context, ct)
            : Task.FromResult(
                ValueResult<RegistrarWhois, RegistrarRefusalReason>.Refused(
                    RegistrarRefusalReason.PanelNotConfigured
                )
            );
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetEmailForwardingAsync(
        RegistrarFlagContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // Turning forwarding on or off for the whole domain uses the flag context, the same shape
        // as auto-renew and privacy.
        return IsConfigured(context.Connection) ? _forwarding.SetEmailForwardingAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> AddEmailForwardingRuleAsync(
        RegistrarEmailForwardingRuleContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // Add and update both call SetRuleAsync with the same context type, so the service
        // receives no signal of which one the caller asked for.
        return IsConfigured(context.Connection) ? _forwarding.SetRuleAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> UpdateEmailForwardingRuleAsync(
        RegistrarEmailForwardingRuleContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        return IsConfigured(context.Connection) ? _forwarding.SetRuleAsync(context, ct) : RefusedAction();
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> DeleteEmailForwardingRuleAsync(
        RegistrarEmailForwardingRemovalContext context,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(context);
        // Removal uses its own context type and the service's DeleteRuleAsync.
        return IsConfigured(context.Connection) ? _forwarding.DeleteRuleAsync(context, ct) : RefusedAction();
    }

    /// <summary>
    /// Shared gate for every forwarded operation and the connection test; each call that finds the
    /// connection unconfigured logs one warning before returning false.
    /// </summary>
    private bool IsConfigured(RegistrarConnection connection)
    {
        // Throws for a null connection, so a context with no Connection fails loudly instead of
        // being treated as unconfigured.
        ArgumentNullException.ThrowIfNull(connection);
        // The client alone decides what configured means; this method adds only the warning.
        if (_client.IsConfigured(connection))
            return true;

        // The message names the required settings but not any values, so no key is written to the
        // log.
        Logger.LogWarning(
            "NameSilo is not configured: an API key, and in test mode an HTTPS sandbox address, are required"
        );
        return false;
    }

    /// <summary>The refusal returned for an order while the registrar is not configured.</summary>
    private static Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RefusedOrder() =>
        Task.FromResult(
            ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.PanelNotConfigured)
        );

    /// <summary>The refusal returned for an action while the registrar is not configured.</summary>
    private static Task<OperationResult<RegistrarRefusalReason>> RefusedAction() =>
        Task.FromResult(
            OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.PanelNotConfigured)
        );
}
