// Stand-in for the panel's plug-in SDK (Hostpanel.Sdk.Plugins.Enums), which can't be had here:
// only the values the plug-in names.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why the panel is told an operation was refused.</summary>
public enum PanelRefusalReason
{
    PermissionDenied = 1,
    PasswordInvalid = 2,
    Suspended = 3,
    InvalidHostname = 4,
    UnknownPackage = 5,
    UnknownOperatingSystem = 6,
    ValidationFailure = 7,
    WeakRootPassword = 8,
    ServerIsStopped = 9,
    BadRequest = 10
}

/// <summary>The power state the panel shows for a virtual server.</summary>
public enum VirtualServerPowerState
{
    Running = 1,
    Stopped = 2,
    Suspended = 3,
    NotManageable = 4
}

/// <summary>The panel's status of an account found on the provider.</summary>
public enum PanelAccountStatus
{
    Active = 1,
    Suspended = 2
}

/// <summary>Why a connection test failed.</summary>
public enum PanelConnectionOutcome
{
    InvalidCredentials = 1,
    Unreachable = 2
}

/// <summary>How an HTTP exchange sent through <c>PluginHttp</c> broke its limits.</summary>
public enum PluginHttpFault
{
    Oversized = 1,
    Foreign = 2,
    TimedOut = 3,
    Unreachable = 4
}

/// <summary>Which answer a result carries.</summary>
public enum PanelOutcome
{
    Done = 1,
    AlreadyDone = 2,
    NotFound = 3,
    NotSupported = 4,
    Refused = 5
}
