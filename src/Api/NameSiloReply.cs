using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Api;

/// <summary>One NameSilo reply, as its numeric outcome and the document that carried it.</summary>
/// <remarks>An outcome is a number in NameSilo's scheme rather than a yes or a no; only <c>300</c> counts as success here, and what any other code means is left to the operation that received it.</remarks>
internal sealed record NameSiloReply(int Code, JsonElement Body)
{
    /// <summary>Whether the operation went through.</summary>
    public bool IsSuccess => Code == NameSiloReplyCodes.Success;
}
