// Stands in for the hosting panel's SDK, which no registry serves: only the members the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>How a plug-in operation ended.</summary>
public enum PanelOperationOutcome
{
    Completed,
    AlreadyDone,
    Refused,
    NotFound,
    NotSupported,
}

/// <summary>How a connection test ended.</summary>
public enum PanelConnectionOutcome
{
    Connected,
    InvalidCredentials,
    TimedOut,
}

/// <summary>Why a registrar refused an operation.</summary>
public enum RegistrarRefusalReason
{
    PanelNotConfigured,
    CallRefused,
    DomainUnavailable,
    InvalidNameservers,
    InvalidContact,
    InvalidEppCode,
    TransferRefused,
    InvalidParams,
    RegistrarOrLocked,
    AuthCodeUnavailable,
    ContactNotFound,
    ContactDetailsRejected,
    InvalidRequest,
    OperationFailed,
    RejectedByProvider,
}

/// <summary>Why a domain is or is not available.</summary>
public enum RegistrarAvailabilityReason
{
    InvalidDomain,
    PremiumDomain,
    TakenAlready,
}

/// <summary>A DNS record type; the zero value is a type the panel does not know.</summary>
public enum RegistrarDnsRecordType
{
    Unknown,
    A,
    Aaaa,
    Cname,
    Mx,
    Txt,
    Ns,
    Srv,
    Caa,
}
