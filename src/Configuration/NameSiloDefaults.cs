namespace Renrelia.Hostpanel.Plugins.NameSilo.Configuration;

/// <summary>The fixed values the plugin sends requests under.</summary>
/// <remarks>The live endpoint is NameSilo's service address and is never overridden by a saved value. The reply is always requested as JSON, so the response format is not a setting.</remarks>
internal static class NameSiloDefaults
{
    /// <summary>The plugin identifier the panel knows this plugin by.</summary>
    public const string PluginId = "namesilo";

    /// <summary>NameSilo's live HTTPS API service address, ending in the path an operation is appended to.</summary>
    public const string LiveBaseAddress = "https://www.namesilo.com/api/";

    /// <summary>The NameSilo API version the requests are sent with.</summary>
    public const string ApiVersion = "1";

    /// <summary>The response format the plugin asks for and parses.</summary>
    public const string ResponseType = "json";

    /// <summary>The currency domain prices are given in.</summary>
    public const string PriceCurrency = "USD";

    /// <summary>The largest reply body the plugin reads.</summary>
    public const int MaxReplyBytes = 4 * 1024 * 1024;

    /// <summary>The longest the plugin waits for a single NameSilo response.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
}
