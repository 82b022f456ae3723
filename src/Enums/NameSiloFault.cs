namespace Renrelia.Hostpanel.Plugins.NameSilo.Enums;

/// <summary>What made a NameSilo answer unusable.</summary>
internal enum NameSiloFault
{
    /// <summary>The API answered with an HTTP status that is not a success status.</summary>
    UnexpectedStatus,

    /// <summary>The API answered with a body that is not a NameSilo reply document.</summary>
    MalformedReply,
}
