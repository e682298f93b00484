using System;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;

/// <summary>
/// How long the plugin waits for a change to settle, and how often it asks.
/// </summary>
public static class LinodePolling
{
    public const int IntervalSeconds = 3;

    /// <summary>
    /// How long an action waits for the platform before giving up on the wait.
    /// The instance has been told to act; the wait is for a guest that may take a
    /// while to power cycle, never for the command to be accepted.
    /// </summary>
    public const int ChangeSeconds = 90;

    /// <summary>
    /// Creation gets twice the change wait: 180 s at a 3 s interval allows up to 60 polls, against
    /// 30 for a change.
    /// </summary>
    public const int CreateSeconds = 180;

    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(IntervalSeconds);

    public static readonly TimeSpan ChangeWait = TimeSpan.FromSeconds(ChangeSeconds);

    public static readonly TimeSpan CreateWait = TimeSpan.FromSeconds(CreateSeconds);
}
