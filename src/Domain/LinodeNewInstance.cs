namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// The settled request for a new cloud server: the service it belongs to and everything
/// the instance needs before its first boot, ready to send without a further check.
/// </summary>
/// <param name="Label">The instance label, unique on the account.</param>
/// <param name="Region">The data centre the instance is deployed to.</param>
/// <param name="PlanId">The type the instance is made from.</param>
/// <param name="ImageId">The operating-system image the instance is installed from.</param>
/// <param name="ServiceId">The service the instance belongs to.</param>
/// <param name="SshPublicKey">The public SSH key installed for <c>root</c>.</param>
/// <param name="RootPassword">The root password set on the new instance.</param>
/// <param name="Options">The product choices applied to the new instance.</param>
public sealed record LinodeNewInstance(
    string Label,
    string Region,
    string PlanId,
    string ImageId,
    int ServiceId,
    string SshPublicKey,
    LinodeRootPassword RootPassword,
    LinodeInstanceOptions Options);
