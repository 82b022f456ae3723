// Does the hosting panel's part and no more: builds the plug-in through its public constructor,
// hands it a transport, calls one public member with a context read from a JSON file, and prints
// the answer.
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.NameSilo;

JsonSerializerOptions json = new(JsonSerializerDefaults.Web)
{
    WriteIndented = true,
    // Printed for a reader, so a phone's '+' stays a '+'.
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    Converters = { new JsonStringEnumConverter() },
};

// A member is one of the plug-in's public (context, CancellationToken) calls, named exactly.
MethodInfo? member = args.Length == 2
    ? typeof(NameSiloRegistrarPlugin).GetMethod(args[0], BindingFlags.Public | BindingFlags.Instance)
    : null;
if (member?.GetParameters() is not [var contextParameter, { ParameterType: var token }] || token != typeof(CancellationToken))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <Member> <context.json>  (Member: a public member of NameSiloRegistrarPlugin, such as CheckAvailabilityAsync)");
    return 2;
}

object? context;
try
{
    context = JsonSerializer.Deserialize(File.ReadAllText(args[1]), contextParameter.ParameterType, json)
        ?? throw new JsonException("The file holds no context.");
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
{
    Console.Error.WriteLine($"usage: cannot read {args[1]} as a {contextParameter.ParameterType.Name}: {ex.Message.ReplaceLineEndings(" ")}");
    return 2;
}

IConfiguration configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
// The log goes to standard error, so standard output holds only the answer.
using ILoggerFactory loggers = LoggerFactory.Create(
    logging => logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
NameSiloRegistrarPlugin plugin = new(configuration, loggers.CreateLogger<NameSiloRegistrarPlugin>(), new SharedTransport());

Task call = (Task)member.Invoke(plugin, [context, CancellationToken.None])!;
await call;
Console.WriteLine(JsonSerializer.Serialize(call.GetType().GetProperty("Result")!.GetValue(call), json));
return 0;

/// <summary>The panel's transport: every request goes through one shared client.</summary>
internal sealed class SharedTransport : IPanelTransport
{
    private readonly HttpClient _client = new();

    public HttpClient CreateClient() => _client;
}
