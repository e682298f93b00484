using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Storage;

/// <summary>
/// Holds the plugin's own marks on the instances it placed in the store the host provides.
/// One instance is several marks, and an instance is deleted without regard for these, so every
/// read of one is scoped to the identifier it came with and the deletion clears up after itself.
/// </summary>
internal sealed class LinodeMarkStore(IPluginStore store) : ILinodeMarks
{
    /// <inheritdoc />
    public async Task<bool> IsSetAsync(long id, LinodeMark mark, CancellationToken ct)
    {
        // Only presence matters, and any stored value counts as set.
        return await store.GetAsync(LinodeMarkKeys.For(id, mark), ct) is not null;
    }

    /// <inheritdoc />
    public async Task SetAsync(long id, LinodeMark mark, bool present, CancellationToken ct)
    {
        var key = LinodeMarkKeys.For(id, mark);
        if (present)
        {
            // The value is only a marker, because reads test for presence alone.
            await store.SetAsync(key, LinodeMarkKeys.SetValue, ct);
            return;
        }

        await store.RemoveAsync(key, ct);
    }

    /// <inheritdoc />
    public async Task ClearAsync(long id, CancellationToken ct)
    {
        // Walks every member of the enum, so a mark added to it later is cleared too. Keys go one
        // at a time, and a failure or cancellation part way leaves the rest in place.
        foreach (var mark in Enum.GetValues<LinodeMark>())
        {
            await store.RemoveAsync(LinodeMarkKeys.For(id, mark), ct);
        }
    }
}
