using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Linode.Domain;

namespace Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;

/// <summary>
/// Everything the panel needs of Linode, and of nothing else. The HTTP call and the
/// request it is built from are implementation details behind this, chosen by what is
/// deployed rather than by the code that asks.
/// </summary>
public interface ILinodeApi
{
    Task<LinodeResult<LinodeInstance>> GetInstanceAsync(long id, CancellationToken ct);

    Task<LinodeResult<LinodeMetrics>> GetMetricsAsync(long id, CancellationToken ct);

    /// <summary>
    /// Returns a list, so callers must handle zero matches as well as several.
    /// </summary>
    Task<LinodeResult<IReadOnlyList<LinodeInstance>>> FindInstancesByLabelAsync(string label, CancellationToken ct);

    /// <summary>
    /// A null cursor is the first page; the page carries the next cursor and may carry a total.
    /// </summary>
    Task<LinodeResult<LinodePage<LinodeInstance>>> ListInstancesAsync(string? cursor, CancellationToken ct);

    Task<LinodeResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(string region, CancellationToken ct);

    Task<LinodeResult<IReadOnlyList<VirtualServerLocation>>> ListLocationsAsync(CancellationToken ct);

    /// <summary>
    /// Plans are looked up per region, as in ListPlansAsync, so the same plan id is checked against
    /// the region it is for.
    /// </summary>
    Task<LinodeResult<VirtualServerPlan>> FindPlanAsync(string region, string planId, CancellationToken ct);

    /// <remarks>Unpaged, and never filtered: what is bootable is what matters, not what is public.</remarks>
    Task<LinodeResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct);

    Task<LinodeResult<VirtualServerImage>> FindImageAsync(string imageId, CancellationToken ct);

    /// <remarks>
    /// Cancelling once the request has reached Linode does not say whether it was accepted, so a
    /// caller that gives up must make sure the server is not created afterwards — see
    /// <see cref="LinodeExecution"/>.
    /// </remarks>
    Task<LinodeResult<LinodeInstance>> CreateInstanceAsync(LinodeNewInstance instance, CancellationToken ct);

    /// <summary>
    /// These power and delete calls return only success or a failure, with no instance.
    /// </summary>
    Task<LinodeResult> BootAsync(long id, CancellationToken ct);

    Task<LinodeResult> ShutdownAsync(long id, CancellationToken ct);

    Task<LinodeResult> RebootAsync(long id, CancellationToken ct);

    Task<LinodeResult> DeleteInstanceAsync(long id, CancellationToken ct);

    /// <remarks>
    /// <paramref name="ranBefore"/> is whether Linode has already resized this server, which
    /// makes auto-disk-resize unavailable to the request — see <see cref="LinodeErrors.ResizeNotAcceptedFor"/>.
    /// </remarks>
    Task<LinodeResult<LinodeInstance>> ResizeAsync(long id, string planId, bool ranBefore, CancellationToken ct);

    /// <summary>
    /// The SSH key is optional. A refused password comes back as PasswordRejected rather than
    /// AccessDenied.
    /// </summary>
    Task<LinodeResult<LinodeInstance>> RebuildAsync(
        long id, string imageId, LinodeRootPassword password, string? sshPublicKey, CancellationToken ct);

    /// <summary>
    /// A refused password here is also PasswordRejected.
    /// </summary>
    Task<LinodeResult> ResetRootPasswordAsync(long id, LinodeRootPassword password, CancellationToken ct);
}
