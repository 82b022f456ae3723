using System.Collections.Concurrent;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.NameSilo.Api;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Tests;

/// <summary>A transport whose every client sends through one handler.</summary>
internal sealed class TestTransport(HttpMessageHandler handler) : IPanelTransport
{
    public HttpClient CreateClient() => new(handler, disposeHandler: false);
}

/// <summary>Answers each request with what the test says, and counts what was sent.</summary>
internal sealed class AnsweringHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer)
    : HttpMessageHandler
{
    public int Sent { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Sent++;
        HttpResponseMessage response = await answer(request, ct);
        response.RequestMessage ??= request;
        return response;
    }
}

/// <summary>Keeps every formatted log line, so a test can see what reached the log.</summary>
internal sealed class ListLogger : ILogger<NameSiloRegistrarPlugin>
{
    public ConcurrentQueue<string> Lines { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(
        LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Lines.Enqueue(formatter(state, exception) + exception);
}

internal static class Plugins
{
    public static IConfiguration EmptyConfiguration { get; } = new ConfigurationBuilder().Build();

    /// <summary>The plug-in as the panel builds it.</summary>
    public static NameSiloRegistrarPlugin Create(IPanelTransport transport, ListLogger? logger = null)
        => new(EmptyConfiguration, logger ?? new ListLogger(), transport);

    /// <summary>The plug-in with a chosen request timeout.</summary>
    public static NameSiloRegistrarPlugin Create(IPanelTransport transport, TimeSpan timeout, ListLogger logger)
        => new(EmptyConfiguration, logger, transport, TimeProvider.System,
            NameSiloClientOptions.Default with { RequestTimeout = timeout });
}
