using System;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;

/// <summary>
/// The request deadline and response body cap, written down rather than left to
/// the client's defaults — a platform that stalls must not hold a panel thread,
/// and a response we did not ask for must not be read as if we had.
/// </summary>
internal sealed record LinodeLimits(TimeSpan Deadline, int MaxBodyBytes)
{
    private const int DeadlineSeconds = 30;
    /// <summary>
    /// 4 * 1024 * 1024 is 4,194,304 bytes, the cap carried as MaxBodyBytes.
    /// </summary>
    private const int BodyBytes = 4 * 1024 * 1024;

    public static LinodeLimits Default { get; } = new(
        TimeSpan.FromSeconds(DeadlineSeconds),
        BodyBytes);
}
