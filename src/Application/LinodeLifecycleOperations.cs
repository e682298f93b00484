/*
 * Creates, deletes and reimages Linode instances for panel services, turning each request into
 * ILinodeApi calls and mapping Linode failures to PanelRefusalReason values. Create checks every
 * input locally before any network call. It then searches for instances already carrying the
 * requested label, so a repeated request returns the earlier instance instead of creating a second
 * one. Terminate and rebuild locate the instance from the service's provisioning reference. The
 * shared marks store holds per-instance flags: rebuild refuses when the Suspended mark is set, and
 * terminate clears the marks once the instance is gone.
 */
using Hostpanel.Sdk.Plugins;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Microsoft.Extensions.Logging;
namespace Renrelia.Hostpanel.Plugins.Linode.Application; internal sealed class LinodeLifecycleOperations
{
    private readonly ILogger _logger; private readonly ILinodeMarks _marks;
    public LinodeLifecycleOperations(ILogger logger, ILinodeMarks marks) { _logger = logger; _marks = marks; }
    public async Task<ValueResult<VirtualServerInstance,PanelRefusalReason>> CreateAsync(ILinodeApi api, VirtualServerCreateContext context, string? region, CancellationToken ct)
    {
        // The password is wrapped before the other checks but only judged at the end of
        // validation, so a bad name, plan, image, key, region or options is reported ahead of a
        // weak password.
        LinodeRootPassword password = new(context.RootPassword);
        if(!LinodeNames.IsValid(context.Name)) return Refused(PanelRefusalReason.InvalidHostname);
        if(string.IsNullOrWhiteSpace(context.Plan.Name)) return Refused(PanelRefusalReason.UnknownPackage);
        if(string.IsNullOrWhiteSpace(context.ImageId)) return Refused(PanelRefusalReason.UnknownOperatingSystem);
        string? ssh=context.SshPublicKey; if(ssh is not null && !LinodeSshKeys.IsValid(ssh)) return Refused(PanelRefusalReason.ValidationFailure);
        // The region comes from the caller rather than the context, and a missing region is
        // refused like an invalid one.
        if(region is null || !LinodeRegions.IsValid(region)) return Refused(PanelRefusalReason.ValidationFailure);
        LinodeInstanceOptions? options=LinodeProductOptions.Parse(context.ProductOptions); if(options is null) return Refused(PanelRefusalReason.ValidationFailure);
        if(!password.IsWithinLimits) return Refused(PanelRefusalReason.WeakRootPassword);
        // Looking up by label before creating makes a retried create find the instance an earlier
        // attempt already made.
        LinodeResult<IReadOnlyList<LinodeInstance>> earlier=await api.FindInstancesByLabelAsync(context.Name,ct);
        if(earlier.Failure is {} searchFailure) return Refused(LinodeErrors.ToRefusal(searchFailure));
        // Any instance with this label stops creation; EarlierAttempt decides whether it counts as
        // this service's own.
        if(earlier.Value.Count>0) return EarlierAttempt(earlier.Value,context.Service.ServiceId);
        // A NotFound plan means the package does not exist in this region and becomes
        // UnknownPackage; any other failure goes through the general mapping.
        if((await api.FindPlanAsync(region,context.Plan.Name,ct)).Failure is {} planFailure) return planFailure==LinodeFailure.NotFound?Refused(PanelRefusalReason.UnknownPackage):Refused(LinodeErrors.ToRefusal(planFailure));
        if((await api.FindImageAsync(context.ImageId,ct)).Failure is {} missing) return missing==LinodeFailure.NotFound?Refused(PanelRefusalReason.UnknownOperatingSystem):Refused(LinodeErrors.ToRefusal(missing));
        LinodeResult<LinodeInstance> created=await api.CreateInstanceAsync(new LinodeNewInstance(context.Name,region,context.Plan.Name,context.ImageId,context.Service.ServiceId,context.SshPublicKey,password,options),ct);
        if(created.Failure is {} createFailure) return Refused(LinodeErrors.ToRefusal(createFailure));
        _logger.LogInformation("Linode instance created for service {ServiceId}.",context.Service.ServiceId);
        return ValueResult<VirtualServerInstance,PanelRefusalReason>.Done(Described(created.Value));
    }
    public async Task<PanelActionResult> TerminateAsync(ILinodeApi api, PanelService service, CancellationToken ct)
    {
        // A reference that does not parse means no instance was ever recorded, so termination
        // reports AlreadyDone without calling the API.
        if(!LinodeReferences.TryParse(service.ProvisioningRef,out long id)) return PanelActionResult.AlreadyDone();
        // NotFound on delete means the instance is already gone; its marks are still cleared so
        // flags for that id do not outlive it.
        if((await api.DeleteInstanceAsync(id,ct)).Failure is {} gone){ if(gone!=LinodeFailure.NotFound)return PanelActionResult.Refused(LinodeErrors.ToRefusal(gone)); await _marks.ClearAsync(id,ct); return PanelActionResult.AlreadyDone(); }
        await _marks.ClearAsync(id,ct); _logger.LogInformation("Linode instance of service {ServiceId} deleted.",service.ServiceId); return PanelActionResult.Done();
    }
    public async Task<ValueResult<VirtualServerRootPassword,PanelRefusalReason>> RebuildAsync(ILinodeApi api, VirtualServerRebuildContext context, CancellationToken ct)
    {
        LinodeResult<LinodeInstance> found=await LinodeInstanceAccess.LoadAsync(api,context.Service,ct);
        if(found.Failure is {} gone) return LinodeInstanceAccess.ValueFor<VirtualServerRootPassword>(gone);
        LinodeInstance instance=found.Value;
        // The suspension check comes before password and image checks, so a suspended instance is
        // refused as suspended whatever else is wrong.
        if(await _marks.IsSetAsync(instance.Id,LinodeMark.Suspended,ct)) return LinodeInstanceAccess.Suspended<VirtualServerRootPassword>();
        LinodeRootPassword password=new(context.RootPassword);
        if(!password.IsWithinLimits) return ValueResult<VirtualServerRootPassword,PanelRefusalReason>.Refused(PanelRefusalReason.WeakRootPassword);
        if(string.IsNullOrWhiteSpace(context.ImageId)) return ValueResult<VirtualServerRootPassword,PanelRefusalReason>.Refused(PanelRefusalReason.UnknownOperatingSystem);
        string? ssh=context.SshPublicKey; if(ssh is not null && !LinodeSshKeys.IsValid(ssh)) return ValueResult<VirtualServerRootPassword,PanelRefusalReason>.Refused(PanelRefusalReason.ValidationFailure);
        // Every local check runs before the settled-state check and the image lookup, so bad input
        // is refused without further API calls.
        LinodeInstanceAccess.RequireSettled(instance);
        if((await api.FindImageAsync(context.ImageId,ct)).Failure is {} missing) return missing==LinodeFailure.NotFound?ValueResult<VirtualServerRootPassword,PanelRefusalReason>.Refused(PanelRefusalReason.UnknownOperatingSystem):LinodeInstanceAccess.ValueFor<VirtualServerRootPassword>(missing);
        if((await api.RebuildAsync(instance.Id,context.ImageId,password,context.SshPublicKey,ct)).Failure is {} rebuildFailure) return LinodeInstanceAccess.ValueFor<VirtualServerRootPassword>(rebuildFailure);
        _logger.LogInformation("Linode instance of service {ServiceId} rebuilt.",context.Service.ServiceId);
        // The result carries a null password: the caller's chosen password was sent to Linode and
        // none is handed back.
        return ValueResult<VirtualServerRootPassword,PanelRefusalReason>.Done(new VirtualServerRootPassword(null));
    }
    private static ValueResult<VirtualServerInstance,PanelRefusalReason> Refused(PanelRefusalReason reason) => ValueResult<VirtualServerInstance,PanelRefusalReason>.Refused(reason);
    private static VirtualServerInstance Described(LinodeInstance instance) => new(instance.Reference,instance.Ipv4Address,instance.Ipv6Address,null);
    /// <summary>
    /// Example: two instances labelled "web1", one whose tags mark it as owned by service 42, give
    /// AlreadyDone with that instance; if none is owned, the name is held by someone else and the
    /// request is refused as InvalidHostname.
    /// </summary>
    private static ValueResult<VirtualServerInstance,PanelRefusalReason> EarlierAttempt(IReadOnlyList<LinodeInstance> holders,int serviceId)
    {
        LinodeInstance? own=holders.FirstOrDefault(holder=>LinodeTags.IsOwnedBy(holder.Tags,serviceId));
        if(own is null) return Refused(PanelRefusalReason.InvalidHostname);
        LinodeInstanceAccess.RequireSettled(own);
        return ValueResult<VirtualServerInstance,PanelRefusalReason>.AlreadyDone(Described(own));
    }
}
