using Renrelia.Hostpanel.Plugins.NameSilo.Configuration;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Api;

/// <summary>The settings the NameSilo client sends a request under that a connection does not carry.</summary>
internal sealed record NameSiloClientOptions(Uri LiveBaseAddress, TimeSpan RequestTimeout)
{
    /// <summary>The settings a client sends under when none are configured.</summary>
    public static NameSiloClientOptions Default { get; } = new(
        new Uri(NameSiloDefaults.LiveBaseAddress, UriKind.Absolute), NameSiloDefaults.RequestTimeout);
}
