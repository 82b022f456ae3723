// Stands in for the hosting panel's SDK, which no registry serves: only the members the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The panel's outgoing HTTP connection, handed to a plug-in so that it opens none of its own.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient();
}
