using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Application;

/// <summary>
/// The "was running" mark, behind one pair of methods so its name and polarity are written once.
/// Set to true means the server should be running again once whatever was done to it has
/// finished — see the mark's remarks for why the answer cannot be re-derived.
/// </summary>
internal static class LinodeRunningMark
{
    /// <summary>Records that the server was running before it was told to stop.</summary>
    public static Task SetAsync(ILinodeMarks marks, long id, CancellationToken ct)
        => marks.SetAsync(id, LinodeMark.WasRunning, true, ct);

    /// <summary>
    /// Boots the server again once a rebuild or a resize has left it off, if it was running
    /// before. The mark is cleared only when what was asked has been done.
    /// </summary>
    public static async Task<LinodeFailure?> RestoreAsync(
        ILinodeApi api, ILinodeMarks marks, long id, CancellationToken ct)
    {
        // With no mark there is nothing to restore, and that counts as success.
        if (!await marks.IsSetAsync(id, LinodeMark.WasRunning, ct)) return null;

        var loaded = await api.GetInstanceAsync(id, ct);
        if (loaded.Failure is { } loadFailure) return loadFailure;
        var instance = loaded.Value!;
        // The instance must pass RequireSettled before its power state is read to decide on a
        // boot.
        LinodeInstanceAccess.RequireSettled(instance);

        // A server that is already running skips the boot, but its mark is still cleared.
        if (!instance.IsRunning)
        {
            if ((await api.BootAsync(id, ct)).Failure is { } bootFailure) return bootFailure;
        }

        // Reached only after a successful boot or none needed; on any failure the mark stays, so a
        // later call tries again.
        await marks.SetAsync(id, LinodeMark.WasRunning, false, ct);
        return null;
    }
}
