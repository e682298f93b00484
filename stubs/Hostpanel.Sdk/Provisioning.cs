// Stand-in for the panel's plug-in SDK (Hostpanel.Sdk.Plugins.Provisioning), which can't be had here.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>A service of the panel and the reference of what was provisioned for it.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

/// <summary>The connection fields of a server row of the panel.</summary>
public sealed record PanelServerConnection(string Hostname, int? Port, bool UseSsl, string? ApiToken);

/// <summary>A package of the panel.</summary>
public sealed record PanelPackage(string Name);

/// <summary>What the panel hands a plan change.</summary>
public sealed record PanelChangePackageContext(PanelService Service, PanelPackage Package);

/// <summary>What the panel hands a password change.</summary>
public sealed record PanelChangePasswordContext(PanelService Service, string NewPassword);

/// <summary>The answer to an action.</summary>
public sealed record PanelActionResult(PanelOutcome Outcome, PanelRefusalReason? Reason = null)
{
    public static PanelActionResult Done() => new(PanelOutcome.Done);

    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone);

    public static PanelActionResult NotFound() => new(PanelOutcome.NotFound);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}

/// <summary>An account the provider holds, as the panel reconciles it.</summary>
public sealed record PanelAccount(
    string ExternalId,
    string ExternalReference,
    PanelAccountStatus Status,
    string PackageRef,
    DateTimeOffset? ObservedAt);

/// <summary>One page of the provider's accounts, or why there is none.</summary>
public sealed record PanelAccountListResult(
    IReadOnlyList<PanelAccount> Accounts,
    string? NextCursor,
    PanelRefusalReason? Reason)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor) =>
        new(accounts, nextCursor, null);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new([], null, reason);
}

/// <summary>The answer to a connection test.</summary>
public sealed record PanelConnectionTestResult(int? Total, PanelConnectionOutcome? Failure)
{
    public static PanelConnectionTestResult Connected(int total) => new(total, null);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(null, outcome);
}
