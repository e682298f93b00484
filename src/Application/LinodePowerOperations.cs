/*
 * Power operations for a Linode-backed panel service, all following one path: load the live
 * instance through LinodeInstanceAccess, turn a load failure straight into a result, then consult
 * the Suspended mark in ILinodeMarks before any API call. Start and reboot return the suspended
 * result while the mark is set, but stop never reads it. Suspend writes the mark before shutting
 * down, and unsuspend only clears it without booting. Each method reports Done, AlreadyDone or a
 * refusal, and logs the service id only after a successful change.
 */
using Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Linode.Application;

/// <summary>
/// Power, reboot and suspension operations of the Linode plugin. Every operation loads
/// the live instance first.
/// </summary>
internal sealed class LinodePowerOperations
{
    private readonly ILogger _logger;
    /// <summary>
    /// Per-instance flag store keyed by instance id; the Suspended flag kept here is what blocks
    /// start and reboot.
    /// </summary>
    private readonly ILinodeMarks _marks;

    public LinodePowerOperations(ILogger logger, ILinodeMarks marks)
    {
        _logger = logger;
        _marks = marks;
    }

    /// <summary>Boots the instance; the server is refused while it is suspended.</summary>
    public async Task<PanelActionResult> StartAsync(ILinodeApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await LinodeInstanceAccess.LoadAsync(api, service, ct).ConfigureAwait(false);
        // A failed load ends the call here, before any mark or power request.
        if (loaded.Failure is { } failure)
        {
            return LinodeInstanceAccess.ActionFor(failure);
        }

        var instance = loaded.Value;
        // The mark is checked before the running state, so a suspended instance that is running
        // still gets the suspended result rather than AlreadyDone.
        if (await _marks.IsSetAsync(instance.Id, LinodeMark.Suspended, ct).ConfigureAwait(false))
        {
            return LinodeInstanceAccess.Suspended();
        }

        if (instance.IsRunning)
        {
            return PanelActionResult.AlreadyDone();
        }

        // Reached only when a boot is needed, so an already running instance returns AlreadyDone
        // without this check.
        LinodeInstanceAccess.RequireSettled(instance);
        var boot = await api.BootAsync(instance.Id, ct).ConfigureAwait(false);
        if (boot.Failure is null)
        {
            _logger.LogInformation("Linode instance of service {ServiceId} powered on.", service.ServiceId);
        }

        // The boot outcome and the Done result both go to ActionFor, which forms the returned
        // result; logging above happens only when the boot had no failure.
        return LinodeInstanceAccess.ActionFor(boot, PanelActionResult.Done());
    }

    /// <summary>Shuts the instance down.</summary>
    public async Task<PanelActionResult> StopAsync(ILinodeApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await LinodeInstanceAccess.LoadAsync(api, service, ct).ConfigureAwait(false);
        if (loaded.Failure is { } failure)
        {
            return LinodeInstanceAccess.ActionFor(failure);
        }

        var instance = loaded.Value;
        // Stop skips the suspended mark, so a suspended instance can still be shut down; an
        // instance already powered off returns before RequireSettled.
        if (instance.IsPoweredOff)
        {
            return PanelActionResult.AlreadyDone();
        }

        LinodeInstanceAccess.RequireSettled(instance);
        var stop = await api.ShutdownAsync(instance.Id, ct).ConfigureAwait(false);
        if (stop.Failure is null)
        {
            _logger.LogInformation("Linode instance of service {ServiceId} shut down.", service.ServiceId);
        }

        return LinodeInstanceAccess.ActionFor(stop, PanelActionResult.Done());
    }

    /// <summary>Reboots a running instance; the server is refused while it is suspended.</summary>
    public async Task<PanelActionResult> RebootAsync(ILinodeApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await LinodeInstanceAccess.LoadAsync(api, service, ct).ConfigureAwait(false);
        if (loaded.Failure is { } failure)
        {
            return LinodeInstanceAccess.ActionFor(failure);
        }

        var instance = loaded.Value;
        if (await _marks.IsSetAsync(instance.Id, LinodeMark.Suspended, ct).ConfigureAwait(false))
        {
            return LinodeInstanceAccess.Suspended();
        }

        // Unlike start and stop, reboot checks settling before looking at the power state.
        LinodeInstanceAccess.RequireSettled(instance);
        if (instance.IsPoweredOff)
        {
            // A powered-off instance is refused instead of being booted.
            return PanelActionResult.Refused(PanelRefusalReason.ServerIsStopped);
        }

        var reboot = await api.RebootAsync(instance.Id, ct).ConfigureAwait(false);
        if (reboot.Failure is null)
        {
            _logger.LogInformation("Linode instance of service {ServiceId} rebooted.", service.ServiceId);
        }

        return LinodeInstanceAccess.ActionFor(reboot, PanelActionResult.Done());
    }

    /// <summary>Marks the instance suspended and shuts a running instance down.</summary>
    public async Task<PanelActionResult> SuspendAsync(ILinodeApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await LinodeInstanceAccess.LoadAsync(api, service, ct).ConfigureAwait(false);
        if (loaded.Failure is { } failure)
        {
            return LinodeInstanceAccess.ActionFor(failure);
        }

        var instance = loaded.Value;
        // Checked before the mark is written, so the mark is only set on a settled instance.
        LinodeInstanceAccess.RequireSettled(instance);
        // Records whether this call set the mark or shut the instance down; if neither happened,
        // the result is AlreadyDone.
        var changed = false;
        if (!await _marks.IsSetAsync(instance.Id, LinodeMark.Suspended, ct).ConfigureAwait(false))
        {
            // The mark is written before the shutdown, so if the shutdown fails the mark stays set
            // and a retry finds it set and only repeats the shutdown.
            await _marks.SetAsync(instance.Id, LinodeMark.Suspended, true, ct).ConfigureAwait(false);
            changed = true;
        }

        if (instance.IsRunning)
        {
            var stop = await api.ShutdownAsync(instance.Id, ct).ConfigureAwait(false);
            if (stop.Failure is { } stopFailure)
            {
                return LinodeInstanceAccess.ActionFor(stopFailure);
            }

            changed = true;
        }

        if (changed)
        {
            _logger.LogInformation("Linode instance of service {ServiceId} suspended.", service.ServiceId);
        }

        // Example: mark already set and instance off gives AlreadyDone; mark unset and instance
        // off gives Done after only the mark is written.
        return changed ? PanelActionResult.Done() : PanelActionResult.AlreadyDone();
    }

    /// <summary>Clears the suspended marker so the instance can be started again.</summary>
    public async Task<PanelActionResult> UnsuspendAsync(
        ILinodeApi api,
        PanelService service,
        CancellationToken ct)
    {
        var loaded = await LinodeInstanceAccess.LoadAsync(api, service, ct).ConfigureAwait(false);
        if (loaded.Failure is { } failure)
        {
            return LinodeInstanceAccess.ActionFor(failure);
        }

        var instance = loaded.Value;
        if (!await _marks.IsSetAsync(instance.Id, LinodeMark.Suspended, ct).ConfigureAwait(false))
        {
            return PanelActionResult.AlreadyDone();
        }

        // Only the mark is cleared; the instance keeps its current power state, and a separate
        // StartAsync is needed to boot it.
        await _marks.SetAsync(instance.Id, LinodeMark.Suspended, false, ct).ConfigureAwait(false);
        _logger.LogInformation("Linode instance of service {ServiceId} unsuspended.", service.ServiceId);
        return PanelActionResult.Done();
    }
}
