// Stands in for the NameSilo API: the account the sandbox starts with, read from its settings.
namespace NameSiloSandbox;

/// <summary>The sandbox's account and where it writes its certificate.</summary>
public sealed class SandboxSettings
{
    /// <summary>Where the certificate's public PEM is written at start.</summary>
    public string CertificateFile { get; set; } = "sandbox.pem";

    public string ApiKey { get; set; } = string.Empty;

    public decimal Balance { get; set; }

    /// <summary>The price sheet by TLD; a name whose TLD is not here is invalid.</summary>
    public Dictionary<string, TldPrice> Prices { get; set; } = [];

    /// <summary>Domains held at other registrars: taken, and transferable with their EPP code unless their registrar rejects it.</summary>
    public Dictionary<string, ForeignDomain> RegisteredElsewhere { get; set; } = [];

    /// <summary>Premium names that can be registered, with their price.</summary>
    public Dictionary<string, decimal> PremiumOffers { get; set; } = [];
}

public sealed record TldPrice(decimal Registration, decimal Transfer, decimal Renew);

public sealed record ForeignDomain(string Registrar, DateOnly Created, DateOnly Expires, string EppCode, bool RejectsTransfer = false);
