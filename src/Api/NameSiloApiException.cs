using Renrelia.Hostpanel.Plugins.NameSilo.Enums;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Api;

/// <summary>Thrown when the NameSilo API answered the request but the answer could not be used.</summary>
internal sealed class NameSiloApiException : Exception
{
    /// <summary>Creates the exception.</summary>
    /// <param name="fault">What produced the failure, so it can be cleared without reading the message.</param>
    /// <param name="message">Where the reply failed.</param>
    public NameSiloApiException(NameSiloFault fault, string message)
        : base(message)
    {
        // Kept so a caller can tell a bad status from an unreadable body without parsing the
        // message.
        Fault = fault;
    }

    /// <summary>What produced the failure.</summary>
    public NameSiloFault Fault { get; }
}
