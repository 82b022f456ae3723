/*
 * Drives the registrar plug-in through its public members with a fake HTTP handler, so no real
 * server is reached. It checks what the plug-in answers when its configuration is rejected, when a
 * feature is declined, and when the single request of a connection test meets a transport or reply
 * fault. Each test builds its own handler and plug-in, so no state carries between cases. The
 * handler's Sent count is the evidence that a request did or did not leave. The two Of overloads
 * reduce both result shapes to an outcome and reason pair, so every member's answer is checked by
 * one assertion.
 */
using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Tests;

/// <summary>What the plug-in answers without a NameSilo server: refusals, declines and transport faults.</summary>
public sealed class OfflineTests
{
    /// <summary>
    /// The fault test searches every log line for this exact string, so it must be distinctive
    /// enough never to appear by chance.
    /// </summary>
    private const string Key = "secret-key-123";
    private static readonly RegistrarDomain Domain = new("example.com");
    /// <summary>
    /// Shared inputs built once; the with expression in the update call copies Record into a new
    /// value rather than changing this one.
    /// </summary>
    private static readonly RegistrarContact Contact = new(
        "Ada", "Lovelace", null, "ada@example.org", "+44.2071234567", "1 Street", null, "London", "London", "N1", "GB");
    private static readonly RegistrarDnsRecord Record = new(null, RegistrarDnsRecordType.A, "www", "192.0.2.1", 3600, null);

    /// <summary>Job 24: no key, or a test-mode address that is not plain HTTPS, refuses every member and sends nothing.</summary>
    [Theory]
    [InlineData(null, "https://127.0.0.1:5443/api/", true)]
    [InlineData(" ", "https://127.0.0.1:5443/api/", false)]
    [InlineData(Key, "http://127.0.0.1:5443/api/", true)]
    [InlineData(Key, "https://user:pw@127.0.0.1:5443/api/", true)]
    [InlineData(Key, "https://127.0.0.1:5443/api/?x=1", true)]
    public async Task UnconfiguredConnectionRefusesEveryMemberAndSendsNothing(string? key, string url, bool testMode)
    {
        // The handler throws on any call, so a member that tried to send would fault the test
        // rather than return a refusal; the Sent check confirms the count stays at zero.
        AnsweringHandler handler = new((_, _) => throw new InvalidOperationException("nothing may be sent"));
        NameSiloRegistrarPlugin plugin = Plugins.Create(new TestTransport(handler));
        // Each data row breaks one rule: a null or blank key, or a test-mode address that uses
        // http, carries user info or carries a query string. The blank-key row has test mode off,
        // so the key check holds in both modes.
        RegistrarConnection c = new(key, url, testMode);
        CancellationToken ct = CancellationToken.None;
        // One empty extras dictionary serves the register, transfer and contact calls alike.
        Dictionary<string, string> none = [];

        (PanelOperationOutcome, RegistrarRefusalReason?)[] answers =
        [
            Of(await plugin.CheckAvailabilityAsync(new(c, "example.com"), ct)),
            Of(await plugin.GetTldPricingAsync(new(c), ct)),
            Of(await plugin.RegisterAsync(new(c, "example.com", 1, ["ns1.example.net", "ns2.example.net"], Contact, none, false, false), ct)),
            Of(await plugin.TransferAsync(new(c, "example.com", 1, "epp", Contact, none, false), ct)),
            Of(await plugin.RenewAsync(new(c, Domain, 1, null), ct)),
            Of(await plugin.CheckDomainActiveAsync(new(c, Domain), ct)),
            Of(await plugin.InitiateOutgoingTransferAsync(new(c, Domain), ct)),
            Of(await plugin.SetNameserversAsync(new(c, Domain, ["ns1.example.net", "ns2.example.net"]), ct)),
            Of(await plugin.SetRegistrarLockAsync(new(c, Domain, true), ct)),
            Of(await plugin.SetAutoRenewAsync(new(c, Domain, true), ct)),
            Of(await plugin.SetWhoisPrivacyAsync(new(c, Domain, true), ct)),
            Of(await plugin.GetContactAsync(new(c, Domain), ct)),
            Of(await plugin.SetContactAsync(new(c, Domain, Contact, RegistrarRoleContacts.None, none), ct)),
            Of(await plugin.GetDnsRecordsAsync(new(c, Domain), ct)),
            Of(await plugin.AddDnsRecordAsync(new(c, Domain, Record), ct)),
            Of(await plugin.UpdateDnsRecordAsync(new(c, Domain, Record, Record with { Value = "192.0.2.2" }), ct)),
            Of(await plugin.DeleteDnsRecordAsync(new(c, Domain, Record), ct)),
            Of(await plugin.GetWhoisAsync(new(c, "example.com"), ct)),
            Of(await plugin.SetEmailForwardingAsync(new(c, Domain, true), ct)),
            Of(await plugin.AddEmailForwardingRuleAsync(new(c, Domain, new("info", "ada@example.org")), ct)),
            Of(await plugin.UpdateEmailForwardingRuleAsync(new(c, Domain, new("info", "ada@example.org")), ct)),
            Of(await plugin.DeleteEmailForwardingRuleAsync(new(c, Domain, "info"), ct)),
        ];

        // Every one of the twenty-two members must give the same refusal and the same reason, not
        // merely some failure.
        Assert.All(answers, answer => Assert.Equal((PanelOperationOutcome.Refused, RegistrarRefusalReason.PanelNotConfigured), answer));
        // The connection test has its own result type, so the same bad configuration shows there
        // as InvalidCredentials instead of a refusal.
        Assert.Equal(PanelConnectionOutcome.InvalidCredentials, (await plugin.TestConnectionAsync(new(c), ct)).Outcome);
        Assert.Equal(0, handler.Sent);
    }

    /// <summary>Job 23: cancelling a transfer and handing out the EPP code are declined, and nothing is sent.</summary>
    [Fact]
    public async Task CancelTransferAndEppCodeAreNotSupported()
    {
        AnsweringHandler handler = new((_, _) => throw new InvalidOperationException("nothing may be sent"));
        NameSiloRegistrarPlugin plugin = Plugins.Create(new TestTransport(handler));
        // A valid key and a plain HTTPS test address, so the decline comes from the member itself
        // and not from the configuration check.
        RegistrarDomainContext context = new(new(Key, "https://127.0.0.1:5443/api/", true), Domain);

        Assert.Equal(PanelOperationOutcome.NotSupported, (await plugin.CancelTransferAsync(context, default)).Outcome);
        Assert.Equal(PanelOperationOutcome.NotSupported, (await plugin.GetEppCodeAsync(context, default)).Outcome);
        Assert.Equal(0, handler.Sent);
    }

    /// <summary>
    /// The client's error paths as the connection test reports them: a transport or reply fault is
    /// TimedOut, a refusal code is InvalidCredentials, and no key reaches the log.
    /// </summary>
    [Theory]
    [InlineData("status500", PanelConnectionOutcome.TimedOut)]
    [InlineData("not-a-reply", PanelConnectionOutcome.TimedOut)]
    [InlineData("other-origin", PanelConnectionOutcome.TimedOut)]
    [InlineData("too-slow", PanelConnectionOutcome.TimedOut)]
    [InlineData("refused", PanelConnectionOutcome.InvalidCredentials)]
    [InlineData("success", PanelConnectionOutcome.Connected)]
    public async Task ConnectionTestReportsEachFault(string answer, PanelConnectionOutcome expected)
    {
        // One handler serves every case: the switch returns early for the faults that need a
        // special response, and the rest fall through to a 200 reply whose body depends on the
        // case.
        AnsweringHandler handler = new(async (request, ct) =>
        {
            switch (answer)
            {
                case "status500":
                    // Echoing the request URI into the error body means any key carried in the
                    // request address would reach this text, which the log check then covers.
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = Json($"boom {request.RequestUri}") };
                case "other-origin":
                    // The reply looks like a success, but its RequestMessage names another host;
                    // the expected TimedOut shows a reply the plug-in cannot tie to the address it
                    // called is treated as a fault.
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = Json("""{"reply":{"code":300}}"""),
                        RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://elsewhere.example/api/getAccountBalance"),
                    };
                case "too-slow":
                    // Thirty seconds against the one-second timeout given to the plug-in; the
                    // delay observes the token it is handed, so it ends early if that token is
                    // cancelled.
                    await Task.Delay(TimeSpan.FromSeconds(30), ct);
                    break;
            }

            // The not-a-reply body is HTML under a JSON content type, so that case differs from
            // success only in what the body holds; the refused body's detail marks a rejected key.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = Json(answer switch
                {
                    "not-a-reply" => "<html>maintenance</html>",
                    "refused" => """{"reply":{"code":110,"detail":"Invalid API Key"}}""",
                    _ => """{"reply":{"code":300,"detail":"success","balance":"10.00"}}""",
                }),
            };
        });
        ListLogger logger = new();
        // A one-second timeout keeps the too-slow case short while still expiring long before the
        // handler's delay would end.
        NameSiloRegistrarPlugin plugin = Plugins.Create(new TestTransport(handler), TimeSpan.FromSeconds(1), logger);

        PanelConnectionTestResult result = await plugin.TestConnectionAsync(
            new(new(Key, "https://127.0.0.1:5443/api", true)), default);

        Assert.Equal(expected, result.Outcome);
        // Exactly one request in every case, faults included, so no fault leads to a second
        // attempt.
        Assert.Equal(1, handler.Sent);
        // The search is ordinal, so any occurrence of the key, in any position of a line, fails
        // the test.
        Assert.DoesNotContain(logger.Lines, line => line.Contains(Key, StringComparison.Ordinal));
    }

    /// <summary>
    /// Every reply is labelled application/json, whatever its body.
    /// </summary>
    private static StringContent Json(string body) => new(body, Encoding.UTF8, "application/json");

    /// <summary>
    /// Value-bearing and plain results are separate types, hence two overloads producing the same
    /// tuple shape.
    /// </summary>
    private static (PanelOperationOutcome, RegistrarRefusalReason?) Of<T>(ValueResult<T, RegistrarRefusalReason> result)
        => (result.Outcome, result.Reason);

    private static (PanelOperationOutcome, RegistrarRefusalReason?) Of(OperationResult<RegistrarRefusalReason> result)
        => (result.Outcome, result.Reason);
}
