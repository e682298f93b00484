/*
 * Changes the plan and resets the root password of an existing Linode instance; the instance is
 * powered off for the reset and for a resize when it was running. Before shutting down a running
 * instance, the code records a WasRunning mark through LinodeRunningMark. Afterwards RestoreAsync
 * uses that mark to bring the instance back and returns a failure or null. A mark left by an
 * interrupted earlier call makes a retry finish the power-on even when the plan already matches.
 * Both paths refuse suspended instances and require the instance to be settled before changing it.
 */
using Hostpanel.Sdk.Plugins;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;
using Microsoft.Extensions.Logging;
namespace Renrelia.Hostpanel.Plugins.Linode.Application; internal sealed class LinodeMaintenanceOperations
{
    private readonly ILogger _logger; private readonly ILinodeMarks _marks;
    public LinodeMaintenanceOperations(ILogger logger, ILinodeMarks marks) { _logger = logger; _marks = marks; }
    public async Task<PanelActionResult> ChangePlanAsync(ILinodeApi api, PanelChangePackageContext context, CancellationToken ct)
    {
        LinodeResult<LinodeInstance> found=await LinodeInstanceAccess.LoadAsync(api,context.Service,ct);
        if(found.Failure is {} gone) return LinodeInstanceAccess.ActionFor(gone);
        LinodeInstance instance=found.Value;
        if(await _marks.IsSetAsync(instance.Id,LinodeMark.Suspended,ct)) return LinodeInstanceAccess.Suspended();
        bool onPlan=instance.PlanId==context.Package.Name;
        // A WasRunning mark still set here means an earlier plan change stopped the instance and
        // never powered it back on.
        bool awaitingPowerOn=await _marks.IsSetAsync(instance.Id,LinodeMark.WasRunning,ct);
        // Example: instance already on the package's plan with no pending mark gives AlreadyDone
        // with no API changes.
        if(onPlan && !awaitingPowerOn) { LinodeInstanceAccess.RequireSettled(instance); return PanelActionResult.AlreadyDone(); }
        if(!onPlan){ PanelActionResult? refusal=await RefuseOrNullAsync(api,instance,context.Package.Name,ct); if(refusal is not null) return refusal; }
        LinodeInstanceAccess.RequireSettled(instance);
        // When the plan already matches but the mark is set, the only work left is restoring
        // power, so RestoreAsync runs instead of a resize.
        if(!onPlan){ PanelActionResult? moved=await MoveAsync(api,instance,awaitingPowerOn,context.Package.Name,ct); if(moved is not null) return moved; }
        else if(await LinodeRunningMark.RestoreAsync(api,_marks,instance.Id,ct) is {} restoring) return LinodeInstanceAccess.ActionFor(restoring);
        _logger.LogInformation("Linode instance of service {ServiceId} moved to another plan.",context.Service.ServiceId);
        return PanelActionResult.Done();
    }
    public async Task<ValueResult<VirtualServerRootPassword,PanelRefusalReason>> ResetRootPasswordAsync(ILinodeApi api, PanelChangePasswordContext context, CancellationToken ct)
    {
        LinodeResult<LinodeInstance> found=await LinodeInstanceAccess.LoadAsync(api,context.Service,ct);
        if(found.Failure is {} gone) return LinodeInstanceAccess.ValueFor<VirtualServerRootPassword>(gone);
        LinodeInstance instance=found.Value;
        if(await _marks.IsSetAsync(instance.Id,LinodeMark.Suspended,ct)) return LinodeInstanceAccess.Suspended<VirtualServerRootPassword>();
        LinodeRootPassword password=new(context.NewPassword);
        if(!password.IsWithinLimits) return ValueResult<VirtualServerRootPassword,PanelRefusalReason>.Refused(PanelRefusalReason.WeakRootPassword);
        LinodeInstanceAccess.RequireSettled(instance);
        if(await SetPasswordAsync(api,instance,password,ct) is {} refusal) return LinodeInstanceAccess.ValueFor<VirtualServerRootPassword>(refusal);
        _logger.LogInformation("Linode instance of service {ServiceId} got a new root password.",context.Service.ServiceId);
        return ValueResult<VirtualServerRootPassword,PanelRefusalReason>.Done(new VirtualServerRootPassword(null));
    }
    private static async Task<PanelActionResult?> RefuseOrNullAsync(ILinodeApi api, LinodeInstance instance, string plan, CancellationToken ct)
    {
        // The instance's region is checked before it is used for the plan lookup.
        if(!LinodeRegions.IsValid(instance.Region)) return PanelActionResult.Refused(PanelRefusalReason.ValidationFailure);
        LinodeResult<VirtualServerPlan> target=await api.FindPlanAsync(instance.Region,plan,ct);
        if(target.Failure is {} gone) return gone==LinodeFailure.NotFound?PanelActionResult.Refused(PanelRefusalReason.UnknownPackage):LinodeInstanceAccess.ActionFor(gone);
        // Shrinking disk is refused: a target plan of 50 GB against a current 80 GB is refused,
        // while an unknown size on either side lets the move go ahead.
        return target.Value.DiskBytes is long diskNow && instance.DiskBytes is long diskBefore && diskNow<diskBefore?PanelActionResult.Refused(PanelRefusalReason.ValidationFailure):null;
    }
    private async Task<PanelActionResult?> MoveAsync(ILinodeApi api, LinodeInstance instance, bool awaitingPowerOn, string plan, CancellationToken ct)
    {
        // The mark is written before the resize so that an interruption leaves a record that the
        // instance must be powered on again; the flag given to ResizeAsync is true whenever that
        // mark is set.
        if(instance.IsRunning && !awaitingPowerOn) { await LinodeRunningMark.SetAsync(_marks,instance.Id,ct); awaitingPowerOn=true; }
        // On a failed resize, power is still restored, but the resize failure is what gets
        // reported.
        if((await api.ResizeAsync(instance.Id,plan,awaitingPowerOn,ct)).Failure is {} notMoved){ await LinodeRunningMark.RestoreAsync(api,_marks,instance.Id,ct); return LinodeInstanceAccess.ActionFor(notMoved); }
        return await LinodeRunningMark.RestoreAsync(api,_marks,instance.Id,ct) is {} notRestored?LinodeInstanceAccess.ActionFor(notRestored):null;
    }
    private async Task<LinodeFailure?> SetPasswordAsync(ILinodeApi api, LinodeInstance instance, LinodeRootPassword password, CancellationToken ct)
    {
        LinodeFailure? refusal;
        try
        {
            // PowerOffAsync sets the WasRunning mark before shutting down, which is what lets
            // RestoreAsync power the instance back on below.
            if(instance.IsRunning && await PowerOffAsync(api,instance,ct) is {} notOff) return notOff;
            refusal=(await api.ResetRootPasswordAsync(instance.Id,password,ct)).Failure;
        }
        catch(LinodeApiException) { await TryRestoreAsync(api,instance.Id,ct); throw; }
        // A restore failure takes precedence: if the reset fails but power comes back, the reset
        // failure is returned; if the restore fails, that failure is returned instead.
        return await LinodeRunningMark.RestoreAsync(api,_marks,instance.Id,ct) ?? refusal;
    }
    /// <summary>
    /// LinodeApiException from the restore is swallowed so that the exception rethrown by
    /// SetPasswordAsync stays the original one.
    /// </summary>
    private async Task TryRestoreAsync(ILinodeApi api, long id, CancellationToken ct) { try { await LinodeRunningMark.RestoreAsync(api,_marks,id,ct); } catch(LinodeApiException) {} }
    private async Task<LinodeFailure?> PowerOffAsync(ILinodeApi api, LinodeInstance instance, CancellationToken ct)
    {
        await LinodeRunningMark.SetAsync(_marks,instance.Id,ct);
        // If shutdown fails, the mark just set is acted on at once and the shutdown failure is
        // returned; null means the instance is now stopping.
        if((await api.ShutdownAsync(instance.Id,ct)).Failure is {} notStopped){ await LinodeRunningMark.RestoreAsync(api,_marks,instance.Id,ct); return notStopped; }
        return null;
    }
}
