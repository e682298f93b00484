namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;

/// <summary>
/// The closed catalog of Linode operation names, reads and actions.
/// Centralizes the operation-name strings in one place for IDE navigation
/// instead of scattering literals across the connector.
/// </summary>
public static class LinodeOperations
{
    // ----- Read operations -----
    public const string GetInstance = "get instance";
    public const string FindInstances = "find instances";
    public const string ListInstances = "list instances";
    public const string GetStats = "get stats";
    public const string GetTransfer = "get transfer";

    // ----- Catalog: type, region, availability, image -----
    public const string ListPlans = "list plans";
    public const string ListRegions = "list regions";
    /// <summary>
    /// The value says "plan availability" while the member name does not; the string is what gets
    /// compared.
    /// </summary>
    public const string ListAvailability = "list plan availability";
    public const string ListImages = "list images";

    // ----- Mutating operations -----
    public const string CreateInstance = "create instance";
    /// <summary>
    /// Const values are compiled into every calling assembly, so changing one of these strings
    /// takes effect only after those assemblies are rebuilt.
    /// </summary>
    public const string DeleteInstance = "delete instance";
    public const string Boot = "boot";
    public const string Shutdown = "shutdown";
    public const string Reboot = "reboot";
    public const string Resize = "resize";
    public const string Rebuild = "rebuild";
    public const string ResetPassword = "reset root password";
}
