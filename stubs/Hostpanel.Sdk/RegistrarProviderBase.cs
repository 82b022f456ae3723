// Stands in for the hosting panel's SDK, which no registry serves: only the members the plug-in uses.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a registrar plug-in: the id the panel knows it by, its configuration and its logger.</summary>
public abstract class RegistrarProviderBase
{
    protected RegistrarProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        PluginId = pluginId;
        Configuration = configuration;
        Logger = logger;
    }

    public string PluginId { get; }

    protected IConfiguration Configuration { get; }

    protected ILogger Logger { get; }
}
