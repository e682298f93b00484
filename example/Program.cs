// The panel's part: builds LinodePlugin over the stand-ins, reads a job a line on stdin
// ("job {json}", "plans us-east", "servers 2"; "server {json}" sets the row the jobs after it use)
// and prints each result as JSON.
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Linode.StandIn;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Linode;

var accountFile = args.Length > 0 ? args[0] : LinodeStandInHandler.DefaultAccountFile;
// Every log level goes to stderr, so stdout carries only the "job: ..." lines.
using var loggers = LoggerFactory.Create(builder => builder.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
using var http = new HttpClient(new LinodeStandInHandler(accountFile));
var plugin = new LinodePlugin(http, new InMemoryPluginStore(), loggers.CreateLogger("Linode"), TimeProvider.System);
var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
// The row every job uses until a "server" line replaces it.
var server = new PanelServerConnection("api.linode.com", null, true, null);
var ct = CancellationToken.None;

// A missing argument is read as the JSON null, which gives null and so the ArgumentException.
// Through the converter, enum values are read and written as their names.
T Read<T>(string? argument) => JsonSerializer.Deserialize<T>(argument ?? "null", json) ?? throw new ArgumentException("The job needs its argument.");

while (Console.ReadLine() is { } line)
{
    // Splitting at the first space only keeps the spaces inside a JSON argument intact.
    var parts = line.Trim().Split(' ', 2);
    var (job, argument) = (parts[0], parts.Length > 1 ? parts[1] : null);
    // Blank lines and lines that start with # are skipped without output.
    if (job.Length == 0 || job.StartsWith('#'))
    {
        continue;
    }

    try
    {
        // The "server" arm assigns the row and also yields it, so the new row is echoed back.
        // "plans" without a region passes an empty string, and "servers" without an argument
        // passes a null cursor.
        object? result = job switch
        {
            "server" => server = Read<PanelServerConnection>(argument),
            "test" => await plugin.TestConnectionAsync(server, ct),
            "locations" => await plugin.ListLocationsAsync(server, ct),
            "plans" => await plugin.ListPlansAsync(server, argument ?? "", ct),
            "images" => await plugin.ListImagesAsync(server, ct),
            "create" => await plugin.CreateAsync(server, Read<VirtualServerCreateContext>(argument), ct),
            "terminate" => await plugin.TerminateAsync(server, Read<PanelService>(argument), ct),
            "start" => await plugin.StartAsync(server, Read<PanelService>(argument), ct),
            "stop" => await plugin.StopAsync(server, Read<PanelService>(argument), ct),
            "reboot" => await plugin.RebootAsync(server, Read<PanelService>(argument), ct),
            "suspend" => await plugin.SuspendAsync(server, Read<PanelService>(argument), ct),
            "unsuspend" => await plugin.UnsuspendAsync(server, Read<PanelService>(argument), ct),
            "rebuild" => await plugin.RebuildAsync(server, Read<VirtualServerRebuildContext>(argument), ct),
            "plan" => await plugin.ChangePlanAsync(server, Read<PanelChangePackageContext>(argument), ct),
            "password" => await plugin.ResetRootPasswordAsync(server, Read<PanelChangePasswordContext>(argument), ct),
            "usage" => await plugin.UsageAsync(server, Read<PanelService>(argument), ct),
            "console" => await plugin.ConsoleAsync(server, Read<PanelService>(argument), ct),
            "servers" => await plugin.ListServersAsync(server, argument, ct),
            _ => throw new ArgumentException($"There is no job '{job}'."),
        };
        Console.WriteLine($"{job}: {JsonSerializer.Serialize(result, json)}");
    }
    catch (Exception caught)
    {
        // Failures also go to stdout, in the same "job: ..." form, and reading goes on.
        Console.WriteLine($"{job}: {caught.GetType().Name}: {caught.Message}");
    }
}
