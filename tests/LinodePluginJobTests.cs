/*
 * Runs each panel job once through LinodePlugin against the in-memory Linode account behind
 * PluginRig. Each test checks both the returned result and what the job left on that account or in
 * the rig's Store. The account starts with three servers, among them 1001 (web-alpha, running) and
 * 1002 (stopped), which the tests reach through PluginRig.Web, PluginRig.Db and _rig.Instance.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Linode.StandIn;

namespace Renrelia.Hostpanel.Plugins.Linode.Tests;

/// <summary>One test a job, each through <see cref="LinodePlugin"/> over the Linode stand-in.</summary>
public class LinodePluginJobTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private readonly PluginRig _rig = new();

    private LinodePlugin Plugin => _rig.Plugin;

    [Fact]
    public async Task Test_connection_counts_the_account_servers()
    {
        // Connected carries the number of servers on the account.
        Assert.Equal(PanelConnectionTestResult.Connected(3), await Plugin.TestConnectionAsync(PluginRig.Row, Ct));
    }

    [Fact]
    public async Task List_locations_gives_the_usable_regions_with_their_plans_in_stock()
    {
        var locations = (await Plugin.ListLocationsAsync(PluginRig.Row, Ct)).Value!;

        // Locations come in this order, and ap-south is listed even though it has no plan in
        // stock.
        Assert.Equal(["us-east", "eu-west", "ap-south"], locations.Select(location => location.Id));
        Assert.Equal(["g6-nanode-1", "g6-standard-1", "g6-standard-2"], locations[1].AvailablePlans);
        Assert.Equal("GB", locations[1].Country);
        Assert.Empty(locations[2].AvailablePlans);
    }

    [Fact]
    public async Task List_plans_gives_the_plans_in_stock_in_the_region_in_bytes()
    {
        var plans = (await Plugin.ListPlansAsync(PluginRig.Row, "eu-west", Ct)).Value!;

        Assert.Equal(["g6-nanode-1", "g6-standard-1", "g6-standard-2"], plans.Select(plan => plan.Name));
        // Plans are given in bytes: g6-standard-2 has two vCPUs, 4 << 30 of memory and 80 << 30 of
        // disk.
        Assert.Equal(new VirtualServerPlan("g6-standard-2", 2, 4L << 30, 80L << 30), plans[2]);
    }

    [Fact]
    public async Task List_images_gives_only_public_current_images()
    {
        var images = (await Plugin.ListImagesAsync(PluginRig.Row, Ct)).Value!;

        // Private, flagged and unfinished images do not appear.
        Assert.Equal([new("linode/debian12", "Debian 12"), new("linode/ubuntu24.04", "Ubuntu 24.04 LTS")], images);
    }

    [Fact]
    public async Task Create_makes_the_server_with_its_label_plan_region_service_tag_and_key()
    {
        var context = new VirtualServerCreateContext(
            new PanelService(21, null), "shop-01", new VirtualServerPlan("g6-nanode-1", null, null, null), "linode/debian12",
            "Shop-Pass-2026", "ssh-ed25519 AAAAC3Nza shop@panel", new Dictionary<string, string> { ["region"] = "us-east" });

        var created = await Plugin.CreateAsync(PluginRig.Row, context, Ct);

        Assert.Equal(PanelOutcome.Done, created.Outcome);
        // The returned reference is the new server's decimal id, parsed back to read the server
        // from the account.
        var instance = _rig.Instance(long.Parse(created.Value!.ProvisioningRef));
        Assert.Equal(("shop-01", "g6-nanode-1", "us-east", "running"), (instance.Label, instance.Type, instance.Region, instance.Status));
        // The server is tagged with the panel service id 21.
        Assert.Equal(["hostpanel-service-21"], instance.Tags);
        Assert.Equal([context.SshPublicKey!], instance.AuthorizedKeys);
        // The result carries the IPv4 address the account gave the new server.
        Assert.Equal("203.0.113.243", created.Value.Ipv4Address);
    }

    [Fact]
    public async Task Terminate_deletes_the_server_and_its_marks()
    {
        // Suspending first leaves a suspend mark, so the test can check that termination removes
        // it.
        await Plugin.SuspendAsync(PluginRig.Row, PluginRig.Web, Ct);

        Assert.Equal(PanelActionResult.Done(), await Plugin.TerminateAsync(PluginRig.Row, PluginRig.Web, Ct));
        Assert.DoesNotContain(_rig.Linode.Account.Instances, instance => instance.Id == 1001);
        // Store keys take the form instance:<id>:<mark>.
        Assert.Null(await _rig.Store.GetAsync("instance:1001:suspended", Ct));
    }

    [Fact]
    public async Task Start_boots_a_stopped_server()
    {
        Assert.Equal(PanelActionResult.Done(), await Plugin.StartAsync(PluginRig.Row, PluginRig.Db, Ct));
        Assert.Equal("running", _rig.Instance(1002).Status);
    }

    [Fact]
    public async Task Stop_shuts_a_running_server_down()
    {
        Assert.Equal(PanelActionResult.Done(), await Plugin.StopAsync(PluginRig.Row, PluginRig.Web, Ct));
        Assert.Equal("offline", _rig.Instance(1001).Status);
    }

    [Fact]
    public async Task Reboot_asks_for_the_reboot_without_waiting_for_it()
    {
        Assert.Equal(PanelActionResult.Done(), await Plugin.RebootAsync(PluginRig.Row, PluginRig.Web, Ct));
        // Done comes back while the server is still rebooting, so the call does not wait for the
        // reboot to finish.
        Assert.Equal("rebooting", _rig.Instance(1001).Status);
    }

    [Fact]
    public async Task Suspend_stops_the_server_and_start_is_refused_while_it_is_marked()
    {
        Assert.Equal(PanelActionResult.Done(), await Plugin.SuspendAsync(PluginRig.Row, PluginRig.Web, Ct));

        Assert.Equal("offline", _rig.Instance(1001).Status);
        // The suspend mark, not only the power state, blocks a start.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.Suspended), await Plugin.StartAsync(PluginRig.Row, PluginRig.Web, Ct));
    }

    [Fact]
    public async Task Unsuspend_clears_the_mark_so_the_server_starts_again()
    {
        await Plugin.SuspendAsync(PluginRig.Row, PluginRig.Web, Ct);

        // Unsuspend removes the mark, which is what lets the following start go ahead.
        Assert.Equal(PanelActionResult.Done(), await Plugin.UnsuspendAsync(PluginRig.Row, PluginRig.Web, Ct));
        Assert.Equal(PanelActionResult.Done(), await Plugin.StartAsync(PluginRig.Row, PluginRig.Web, Ct));
    }

    [Fact]
    public async Task Rebuild_installs_the_image_with_the_new_password_and_boots_it()
    {
        var context = new VirtualServerRebuildContext(PluginRig.Web, "linode/ubuntu24.04", "Rebuilt-Pass-77", null);

        var rebuilt = await Plugin.RebuildAsync(PluginRig.Row, context, Ct);

        Assert.Equal(PanelOutcome.Done, rebuilt.Outcome);
        var instance = _rig.Instance(1001);
        // The rebuild leaves the new image, the given password and a running server.
        Assert.Equal(("linode/ubuntu24.04", "Rebuilt-Pass-77", "running"), (instance.Image, instance.RootPass, instance.Status));
    }

    [Fact]
    public async Task Change_plan_resizes_the_server_and_leaves_it_running()
    {
        var context = new PanelChangePackageContext(PluginRig.Web, new PanelPackage("g6-standard-2"));

        Assert.Equal(PanelActionResult.Done(), await Plugin.ChangePlanAsync(PluginRig.Row, context, Ct));
        Assert.Equal(("g6-standard-2", "running"), (_rig.Instance(1001).Type, _rig.Instance(1001).Status));
        // The resize ends with the server running again and the was-running mark cleared.
        Assert.Null(await _rig.Store.GetAsync("instance:1001:was-running", Ct));
    }

    [Fact]
    public async Task Reset_root_password_sets_it_while_off_and_boots_the_server_again()
    {
        var context = new PanelChangePasswordContext(PluginRig.Web, "New-Root-Pass-9");

        var reset = await Plugin.ResetRootPasswordAsync(PluginRig.Row, context, Ct);

        Assert.Equal(PanelOutcome.Done, reset.Outcome);
        // The password is set while the server is off, and the server is booted again afterwards.
        Assert.Equal(("New-Root-Pass-9", "running"), (_rig.Instance(1001).RootPass, _rig.Instance(1001).Status));
    }

    [Fact]
    public async Task Usage_reports_power_cpu_sizes_and_transfer()
    {
        var usage = (await Plugin.UsageAsync(PluginRig.Row, PluginRig.Web, Ct)).Value!;

        Assert.Equal(VirtualServerPowerState.Running, usage.PowerState);
        // CPU is read from the account's statistics for a running server.
        Assert.Equal(48.5, usage.CpuPercent);
        Assert.Equal((2L << 30, 50L << 30), (usage.MemoryTotalBytes, usage.DiskTotalBytes));
        // Transfer used is a raw byte count, while the transfer quota comes out as a whole number
        // of GiB in bytes.
        Assert.Equal((1234567890L, 2000L << 30), (usage.BandwidthUsedBytes, usage.BandwidthTotalBytes));
    }

    [Fact]
    public async Task Console_is_not_supported_for_a_server_that_loads()
    {
        Assert.Equal(PanelOutcome.NotSupported, (await Plugin.ConsoleAsync(PluginRig.Row, PluginRig.Web, Ct)).Outcome);
        // An unknown server gives NotFound before support for the console is considered.
        Assert.Equal(PanelOutcome.NotFound, (await Plugin.ConsoleAsync(PluginRig.Row, new PanelService(7, "9999"), Ct)).Outcome);
    }

    [Fact]
    public async Task List_servers_walks_the_account_page_by_page_with_the_cursor()
    {
        // Adds 120 servers to the three seeded ones, 123 in all.
        for (var n = 1; n <= 120; n++)
        {
            _rig.Linode.Account.Instances.Add(new StandInInstance { Id = 2000 + n, Label = $"bulk-{n}", Type = "g6-nanode-1", Status = "running" });
        }

        var first = await Plugin.ListServersAsync(PluginRig.Row, null, Ct);
        var second = await Plugin.ListServersAsync(PluginRig.Row, first.NextCursor, Ct);

        // The first page holds 100 servers and hands back cursor "2". The second holds the
        // remaining 23 and no cursor, which ends the walk.
        Assert.Equal((100, "2"), (first.Accounts.Count, first.NextCursor));
        Assert.Equal((23, null), (second.Accounts.Count, second.NextCursor));
        // The first entry is web-alpha, Active, with its plan.
        Assert.Equal(new PanelAccount("1001", "web-alpha", PanelAccountStatus.Active, "g6-standard-1", null), first.Accounts[0]);
    }
}
