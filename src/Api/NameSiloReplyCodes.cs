namespace Renrelia.Hostpanel.Plugins.NameSilo.Api;

/// <summary>The outcome codes a NameSilo reply's <c>code</c> member carries.</summary>
/// <remarks>Codes <c>300</c> to <c>302</c> mean an order went through; <c>250</c> to <c>253</c> answer a change the domain already has.</remarks>
internal static class NameSiloReplyCodes
{
    /// <summary>The outcome an operation answers with when it goes through.</summary>
    public const int Success = 300;

    /// <summary>The outcome of an order that went through with the default nameservers.</summary>
    public const int DoneWithDefaultNameservers = 301;

    /// <summary>The outcome of an order that went through with the default contact.</summary>
    public const int DoneWithDefaultContact = 302;

    /// <summary>The outcome of turning auto-renewal on for a domain that already has it on.</summary>
    public const int AutoRenewAlreadyOn = 250;

    /// <summary>The outcome of clearing auto-renewal on a domain that already has it cleared.</summary>
    public const int AutoRenewAlreadyOff = 251;

    /// <summary>The outcome of a transfer lock on a domain that already has one.</summary>
    public const int AlreadyLocked = 252;

    /// <summary>The outcome of clearing a transfer lock on a domain that already has none.</summary>
    public const int AlreadyUnlocked = 253;

    /// <summary>Whether an operation answering with this code went through at all.</summary>
    public static bool IsOrderPlaced(int code) => code is Success or DoneWithDefaultNameservers or DoneWithDefaultContact;
}
