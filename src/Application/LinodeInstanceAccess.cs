using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Linode.Application;

/// <summary>
/// How the operations that need an instance first obtain one, and what their answers turn
/// into - shared so the refusals the panel shows do not depend on which of them ran.
/// </summary>
internal static class LinodeInstanceAccess
{
    /// <summary>
    /// Reads the instance a service owns. A reference the instance-id form could never have
    /// produced is reported exactly like an unknown instance.
    /// </summary>
    public static Task<LinodeResult<LinodeInstance>> LoadAsync(ILinodeApi api, PanelService service, CancellationToken ct)
    {
        // A malformed reference such as "007" or "abc" sends no request. It gets the same NotFound
        // as an instance that no longer exists, so the panel cannot tell the two apart.
        if (!LinodeReferences.TryParse(service.ProvisioningRef, out var id))
        {
            // The refusal is returned as a result rather than thrown, and is wrapped in a
            // completed task to keep the async signature.
            return Task.FromResult(LinodeResult<LinodeInstance>.Fail(LinodeFailure.NotFound));
        }

        // The answer of the call, accepted or refused, passes through unchanged.
        return api.GetInstanceAsync(id, ct);
    }

    /// <summary>The operation's answer when the one thing the instance is asked for is refused.</summary>
    public static PanelActionResult ActionFor(LinodeFailure failure) =>
        failure switch
        {
            LinodeFailure.NotFound => PanelActionResult.NotFound(),
            _ => PanelActionResult.Refused(LinodeErrors.ToRefusal(failure)),
        };

    /// <summary>The operation's answer when the result of an action is all the operation returns.</summary>
    public static PanelActionResult ActionFor(LinodeResult result, PanelActionResult onSuccess) =>
        result.Failure is { } failure ? ActionFor(failure) : onSuccess;

    /// <summary>The operation's answer when a value is what the operation would return.</summary>
    public static ValueResult<T, PanelRefusalReason> ValueFor<T>(LinodeFailure failure)
        where T : class =>
        failure switch
        {
            // Not-found keeps its own panel answer instead of a refusal. Every other failure goes
            // through LinodeErrors.ToRefusal, the same mapping ActionFor uses, so reads and
            // actions report a failure identically.
            LinodeFailure.NotFound => ValueResult<T, PanelRefusalReason>.NotFound(),
            _ => ValueResult<T, PanelRefusalReason>.Refused(LinodeErrors.ToRefusal(failure)),
        };

    /// <summary>What an operation that needs the instance serving returns while it is suspended.</summary>
    public static PanelActionResult Suspended() =>
        PanelActionResult.Refused(PanelRefusalReason.Suspended);

    /// <summary>What a read returns while the service is suspended.</summary>
    public static ValueResult<T, PanelRefusalReason> Suspended<T>()
        where T : class =>
        ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.Suspended);

    /// <summary>
    /// Refuses an instance whose state is not settled yet, before a change is sent that
    /// would be decided while the instance is already moving.
    /// </summary>
    public static void RequireSettled(LinodeInstance instance)
    {
        // An unsettled instance is thrown as an Unsettled failure instead of returning a result.
        // The change that follows this check is then never sent.
        if (!instance.IsSettled)
        {
            throw new LinodeApiException(
                LinodeApiFailureKind.Unsettled,
                "the instance is changing state or its state is unknown");
        }
    }
}
