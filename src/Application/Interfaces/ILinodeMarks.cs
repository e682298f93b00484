using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;

/// <summary>
/// The facts about a service that the panel keeps but that Linode cannot answer. Each is a
/// mark on the <i>server</i> rather than the service, and a service whose server has gone is
/// treated as having none — so a mark cannot outlive what it describes.
/// </summary>
public interface ILinodeMarks
{
    /// <summary>
    /// Keyed by server id, not by service.
    /// </summary>
    Task<bool> IsSetAsync(long id, LinodeMark mark, CancellationToken ct);

    /// <summary>
    /// Passing false turns off one mark and leaves the others.
    /// </summary>
    Task SetAsync(long id, LinodeMark mark, bool present, CancellationToken ct);

    /// <summary>
    /// Removes every mark held for this server.
    /// </summary>
    Task ClearAsync(long id, CancellationToken ct);
}
