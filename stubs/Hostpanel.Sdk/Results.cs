// Stand-in for the panel's plug-in SDK (Hostpanel.Sdk.Plugins.Results), which can't be had here.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The answer to a question the panel asks: a value, or why there is none.</summary>
public sealed record ValueResult<T, TReason>(PanelOutcome Outcome, T? Value, TReason? Reason)
    where T : class
    where TReason : struct
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOutcome.NotFound, null, null);

    public static ValueResult<T, TReason> NotSupported() => new(PanelOutcome.NotSupported, null, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, null, reason);
}
