/*
 * Fixed endpoint for the Linode API, plus the configuration key naming the region.
 */
namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

public static class LinodeConnectionDefaults
{
    public const string Host = "api.linode.com";
    public const int Port = 443;
}

public static class LinodeConfigKeys
{
    public const string Region = "region";
}
