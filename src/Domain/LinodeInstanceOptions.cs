namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// What a new Linode is asked for beyond its image and root password.
/// </summary>
/// <param name="BackupsEnabled">Whether Linode takes its managed backups of the machine.</param>
/// <param name="Booted">Whether the guest is booted once it is provisioned.</param>
public sealed record LinodeInstanceOptions(bool BackupsEnabled, bool Booted)
{
    /// <summary>Managed backups off, the guest booted on arrival.</summary>
    public static LinodeInstanceOptions Default { get; } = new(BackupsEnabled: false, Booted: true);
}
