// Stands in for the hosting panel's SDK, which no registry serves: only the members the plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The answer to an operation that returns no value: its outcome, and why when it was refused.</summary>
public sealed record OperationResult<TReason>(PanelOperationOutcome Outcome, TReason? Reason)
    where TReason : struct, Enum
{
    public static OperationResult<TReason> Done() => new(PanelOperationOutcome.Completed, null);

    public static OperationResult<TReason> AlreadyDone() => new(PanelOperationOutcome.AlreadyDone, null);

    public static OperationResult<TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, reason);

    public static OperationResult<TReason> NotFound() => new(PanelOperationOutcome.NotFound, null);

    public static OperationResult<TReason> NotSupported() => new(PanelOperationOutcome.NotSupported, null);
}

/// <summary>The answer to an operation that returns a value: its outcome, the value when it has one, and why when it was refused.</summary>
public sealed record ValueResult<TValue, TReason>(PanelOperationOutcome Outcome, TValue? Value, TReason? Reason)
    where TReason : struct, Enum
{
    public static ValueResult<TValue, TReason> Done(TValue value) => new(PanelOperationOutcome.Completed, value, null);

    public static ValueResult<TValue, TReason> AlreadyDone(TValue value) => new(PanelOperationOutcome.AlreadyDone, value, null);

    public static ValueResult<TValue, TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, default, reason);

    public static ValueResult<TValue, TReason> NotFound() => new(PanelOperationOutcome.NotFound, default, null);

    public static ValueResult<TValue, TReason> NotSupported() => new(PanelOperationOutcome.NotSupported, default, null);
}

/// <summary>The answer to a connection test.</summary>
public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome)
{
    public static PanelConnectionTestResult Connected() => new(PanelConnectionOutcome.Connected);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome);
}
