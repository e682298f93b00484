/*
 * Checks the refusals and side branches of each operation by driving LinodePlugin through
 * PluginRig. Some input is turned away before any request is sent. Answers from Linode are turned
 * into PanelRefusalReason values or outcomes such as AlreadyDone and NotFound. Marks the plugin
 * keeps in the rig's Store (suspended, was-running) decide which jobs may go ahead. Tests that
 * must prove no request is sent build their own rig around a StubHandler that throws on any call,
 * then check that its Requests count is zero.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Linode.Tests;

/// <summary>The refusals and branches of the operations, each through <see cref="LinodePlugin"/>.</summary>
public class LinodeOperationRulesTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private static readonly PanelServerConnection Row = PluginRig.Row;
    /// <summary>
    /// xUnit builds the class anew for each test, so every test starts from the rig's freshly
    /// seeded account.
    /// </summary>
    private readonly PluginRig _rig = new();

    private LinodePlugin Plugin => _rig.Plugin;

    [Fact]
    public async Task A_row_that_is_not_linode_sends_no_request()
    {
        var handler = new StubHandler((_, _) => throw new InvalidOperationException("no request was to be sent"));
        var plugin = new PluginRig(handler).Plugin;
        // Only the hostname differs from the valid row, so the endpoint check alone has to stop
        // the call.
        var row = Row with { Hostname = "panel.example" };

        // The connection test reports such a row as invalid credentials, while a job throws a
        // LinodeApiException of kind Unexpected.
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.InvalidCredentials), await plugin.TestConnectionAsync(row, Ct));
        Assert.Equal(LinodeApiFailureKind.Unexpected,
            (await Assert.ThrowsAsync<LinodeApiException>(() => plugin.StartAsync(row, PluginRig.Web, Ct))).Kind);
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public async Task A_token_linode_refuses_fails_the_test_and_refuses_the_jobs()
    {
        // Linode refuses this token, and every job then reports PermissionDenied instead of
        // throwing.
        var row = Row with { ApiToken = "revoked-token" };

        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.InvalidCredentials), await Plugin.TestConnectionAsync(row, Ct));
        Assert.Equal(PanelRefusalReason.PermissionDenied, (await Plugin.ListImagesAsync(row, Ct)).Reason);
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.PermissionDenied), await Plugin.StopAsync(row, PluginRig.Web, Ct));
    }

    [Fact]
    public async Task Create_refuses_bad_input_before_any_call()
    {
        var handler = new StubHandler((_, _) => throw new InvalidOperationException("no request was to be sent"));
        var plugin = new PluginRig(handler).Plugin;
        var good = Create("shop-01", "us-east");

        // Local helper that returns only the refusal reason of a create call.
        async Task<PanelRefusalReason?> Refusal(VirtualServerCreateContext context) => (await plugin.CreateAsync(Row, context, Ct)).Reason;

        // Each case breaks one field of an otherwise valid request: an uppercase label, a blank
        // plan name, an empty image, a key without a known type, a missing region, an option
        // besides region, and a five-character password.
        Assert.Equal(PanelRefusalReason.InvalidHostname, await Refusal(good with { Name = "Shop" }));
        Assert.Equal(PanelRefusalReason.UnknownPackage, await Refusal(good with { Plan = good.Plan with { Name = " " } }));
        Assert.Equal(PanelRefusalReason.UnknownOperatingSystem, await Refusal(good with { ImageId = "" }));
        Assert.Equal(PanelRefusalReason.ValidationFailure, await Refusal(good with { SshPublicKey = "rsa AAAA" }));
        Assert.Equal(PanelRefusalReason.ValidationFailure, await Refusal(Create("shop-01", null)));
        Assert.Equal(PanelRefusalReason.ValidationFailure, await Refusal(good with
        {
            ProductOptions = new Dictionary<string, string> { ["region"] = "us-east", ["backups"] = "on" },
        }));
        Assert.Equal(PanelRefusalReason.WeakRootPassword, await Refusal(good with { RootPassword = "Ab1-x" }));
        // All these refusals come from the plugin's own checks, since the handler saw no request.
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public async Task Create_meets_a_label_in_use_a_plan_out_of_stock_and_an_unknown_image()
    {
        // A label that already exists, created again for service id 7, returns AlreadyDone with
        // the existing server's id instead of making a second server.
        var again = await Plugin.CreateAsync(Row, Create("web-alpha", "us-east") with { Service = new(7, null) }, Ct);

        Assert.Equal((PanelOutcome.AlreadyDone, "1001"), (again.Outcome, again.Value!.ProvisioningRef));
        // The same label for a service without a reference is refused as an invalid hostname.
        Assert.Equal(PanelRefusalReason.InvalidHostname, (await Plugin.CreateAsync(Row, Create("web-alpha", "us-east"), Ct)).Reason);
        // ap-south has no plan in stock, so even the nanode plan counts as unknown there.
        Assert.Equal(PanelRefusalReason.UnknownPackage, (await Plugin.CreateAsync(Row, Create("shop-01", "ap-south"), Ct)).Reason);
        Assert.Equal(PanelRefusalReason.UnknownOperatingSystem,
            (await Plugin.CreateAsync(Row, Create("shop-01", "us-east") with { ImageId = "linode/centos7" }, Ct)).Reason);
        // The account still holds only its three seeded servers, so none of these calls created
        // one.
        Assert.Equal(3, _rig.Linode.Account.Instances.Count);
    }

    [Fact]
    public async Task Rebuild_refuses_before_changing_the_server()
    {
        // A valid rebuild request. Each case below changes one field of it.
        var good = new VirtualServerRebuildContext(PluginRig.Web, "linode/ubuntu24.04", "Rebuilt-Pass-77", null);

        Assert.Equal(PanelRefusalReason.WeakRootPassword, (await Plugin.RebuildAsync(Row, good with { RootPassword = "short" }, Ct)).Reason);
        Assert.Equal(PanelRefusalReason.UnknownOperatingSystem, (await Plugin.RebuildAsync(Row, good with { ImageId = " " }, Ct)).Reason);
        Assert.Equal(PanelRefusalReason.ValidationFailure, (await Plugin.RebuildAsync(Row, good with { SshPublicKey = "key" }, Ct)).Reason);
        // Private images are not offered, so naming one directly is refused.
        Assert.Equal(PanelRefusalReason.UnknownOperatingSystem, (await Plugin.RebuildAsync(Row, good with { ImageId = "private/40211" }, Ct)).Reason);
        // A long all-lowercase password passes the plugin's own check, but Linode rejects it,
        // which comes back as a Refused outcome with PasswordInvalid.
        var weak = await Plugin.RebuildAsync(Row, good with { RootPassword = "alllowercaseletters" }, Ct);
        Assert.Equal((PanelOutcome.Refused, PanelRefusalReason.PasswordInvalid), (weak.Outcome, weak.Reason!.Value));
        // After that rejection the server is still running with no password set, so the failed
        // rebuild changed nothing.
        Assert.Equal(("running", null), (_rig.Instance(1001).Status, _rig.Instance(1001).RootPass));
        await Plugin.SuspendAsync(Row, PluginRig.Web, Ct);
        // Once the server is suspended, a rebuild is refused and the image stays as it was.
        Assert.Equal(PanelRefusalReason.Suspended, (await Plugin.RebuildAsync(Row, good, Ct)).Reason);
        Assert.Equal("linode/debian12", _rig.Instance(1001).Image);
    }

    [Fact]
    public async Task A_server_that_is_gone_or_never_was_is_not_found_and_its_termination_already_done()
    {
        // An id Linode does not know, and a reference that is not a plain decimal number, both
        // read as NotFound.
        Assert.Equal(PanelActionResult.NotFound(), await Plugin.StartAsync(Row, new PanelService(7, "9999"), Ct));
        Assert.Equal(PanelActionResult.NotFound(), await Plugin.StartAsync(Row, new PanelService(7, "0x3E9"), Ct));
        Assert.Equal(PanelOutcome.NotFound, (await Plugin.UsageAsync(Row, new PanelService(7, "9999"), Ct)).Outcome);
        // Terminating what is not there is AlreadyDone, also when the service has no reference at
        // all.
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.TerminateAsync(Row, new PanelService(7, "9999"), Ct));
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.TerminateAsync(Row, new PanelService(7, null), Ct));
    }

    [Fact]
    public async Task Power_jobs_answer_a_server_already_there_and_refuse_one_in_motion()
    {
        // Web is running and Db is stopped, so starting the one and stopping the other are already
        // done.
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.StartAsync(Row, PluginRig.Web, Ct));
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.StopAsync(Row, PluginRig.Db, Ct));
        // A stopped server cannot be rebooted.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.ServerIsStopped), await Plugin.RebootAsync(Row, PluginRig.Db, Ct));
        // Unsuspending a server that carries no mark is already done, and so is a second suspend
        // after the first.
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.UnsuspendAsync(Row, PluginRig.Db, Ct));
        await Plugin.SuspendAsync(Row, PluginRig.Db, Ct);
        Assert.Equal(PanelActionResult.AlreadyDone(), await Plugin.SuspendAsync(Row, PluginRig.Db, Ct));

        // The reboot leaves web in motion, and a stop asked for meanwhile throws a
        // LinodeApiException of kind Unsettled.
        await Plugin.RebootAsync(Row, PluginRig.Web, Ct);
        Assert.Equal(LinodeApiFailureKind.Unsettled,
            (await Assert.ThrowsAsync<LinodeApiException>(() => Plugin.StopAsync(Row, PluginRig.Web, Ct))).Kind);
    }

    [Fact]
    public async Task Change_plan_refuses_a_smaller_or_unknown_plan_and_keeps_a_stopped_server_stopped()
    {
        // Local helper that asks for a plan change of the given service.
        async Task<PanelActionResult> Move(PanelService service, string plan) =>
            await Plugin.ChangePlanAsync(Row, new PanelChangePackageContext(service, new PanelPackage(plan)), Ct);

        // A smaller plan fails validation, an unlisted plan is unknown, and the plan the server
        // already has is AlreadyDone.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.ValidationFailure), await Move(PluginRig.Web, "g6-nanode-1"));
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.UnknownPackage), await Move(PluginRig.Web, "g6-dedicated-64"));
        Assert.Equal(PanelActionResult.AlreadyDone(), await Move(PluginRig.Web, "g6-standard-1"));
        await Plugin.StopAsync(Row, PluginRig.Web, Ct);
        // Resizing a stopped server succeeds and leaves it offline instead of booting it.
        Assert.Equal(PanelActionResult.Done(), await Move(PluginRig.Web, "g6-standard-4"));
        Assert.Equal(("g6-standard-4", "offline"), (_rig.Instance(1001).Type, _rig.Instance(1001).Status));
        await Plugin.SuspendAsync(Row, PluginRig.Db, Ct);
        // A suspended server refuses a plan change.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.Suspended), await Move(PluginRig.Db, "g6-standard-1"));
    }

    [Fact]
    public async Task A_password_linode_rejects_is_refused_and_the_server_runs_again()
    {
        // Linode rejects the all-lowercase password during the reset.
        var reset = await Plugin.ResetRootPasswordAsync(Row, new PanelChangePasswordContext(PluginRig.Web, "alllowercase"), Ct);

        Assert.Equal(PanelRefusalReason.PasswordInvalid, reset.Reason);
        // The server runs again with no password set, and the was-running mark is gone from the
        // store, so no stale mark is left behind.
        Assert.Equal(("running", null), (_rig.Instance(1001).Status, _rig.Instance(1001).RootPass));
        Assert.Null(await _rig.Store.GetAsync("instance:1001:was-running", Ct));
    }

    [Fact]
    public async Task A_suspended_server_reads_as_suspended_without_sampling_and_lists_as_suspended()
    {
        await Plugin.SuspendAsync(Row, PluginRig.Web, Ct);

        var usage = (await Plugin.UsageAsync(Row, PluginRig.Web, Ct)).Value!;
        var servers = await Plugin.ListServersAsync(Row, null, Ct);

        // Usage of a suspended server reports the Suspended state and leaves CPU null instead of
        // sampling it.
        Assert.Equal((VirtualServerPowerState.Suspended, null), (usage.PowerState, usage.CpuPercent));
        // The list marks only the suspended server as suspended, and the other stays Active.
        Assert.Equal(PanelAccountStatus.Suspended, servers.Accounts.Single(account => account.ExternalId == "1001").Status);
        Assert.Equal(PanelAccountStatus.Active, servers.Accounts.Single(account => account.ExternalId == "1002").Status);
    }

    [Fact]
    public async Task Lists_refuse_a_bad_region_or_cursor_and_give_nothing_for_a_region_out_of_stock()
    {
        // An uppercase region id is a bad request, while a known region with nothing in stock
        // gives an empty list.
        Assert.Equal(PanelRefusalReason.BadRequest, (await Plugin.ListPlansAsync(Row, "US-EAST", Ct)).Reason);
        Assert.Empty((await Plugin.ListPlansAsync(Row, "ap-south", Ct)).Value!);
        // A cursor with a leading zero is refused as a bad request.
        Assert.Equal(PanelRefusalReason.BadRequest, (await Plugin.ListServersAsync(Row, "02", Ct)).Reason);
    }

    /// <summary>
    /// Builds a create context for service 21 with no reference yet. A null region leaves the
    /// product options out entirely.
    /// </summary>
    private static VirtualServerCreateContext Create(string name, string? region) => new(
        new PanelService(21, null), name, new VirtualServerPlan("g6-nanode-1", null, null, null), "linode/debian12",
        "Shop-Pass-2026", null, region is null ? null : new Dictionary<string, string> { ["region"] = region });
}
