/*
 * Exercises the layer under the plugin. LinodeEndpoint, built from a server row, decides whether
 * the row may be used at all and builds request URIs. LinodeWireMapper turns the JSON wire records
 * into domain and SDK values and drops what a customer cannot choose. LinodeApiClient sends
 * through an HttpClient, so each sender test swaps in a StubHandler that gives a chosen status and
 * body, or that delays or throws. A rejected answer surfaces either as a returned failure the
 * panel knows or as a LinodeApiException whose Kind and Message say why.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Linode.Tests;

/// <summary>The endpoint, the wire mapping and the sender's reading of answers.</summary>
public class LinodeInfrastructureTests
{
    [Fact]
    public void Endpoint_is_made_only_for_linode_over_ssl_with_a_clean_token()
    {
        var row = PluginRig.Row;

        Assert.NotNull(LinodeEndpoint.TryCreate(row));
        // The hostname match ignores case, and a row with no port is accepted.
        Assert.NotNull(LinodeEndpoint.TryCreate(row with { Hostname = "API.linode.com", Port = null }));
        Assert.Null(LinodeEndpoint.TryCreate(row with { UseSsl = false }));
        // A blank token, or one carrying CR/LF that would start a new header line, gives no
        // endpoint.
        Assert.Null(LinodeEndpoint.TryCreate(row with { ApiToken = " " }));
        Assert.Null(LinodeEndpoint.TryCreate(row with { ApiToken = "abc\r\nX-Other: 1" }));
        // The hostname must match in full, not as a prefix, and a non-default port is refused.
        Assert.Null(LinodeEndpoint.TryCreate(row with { Hostname = "api.linode.com.example" }));
        Assert.Null(LinodeEndpoint.TryCreate(row with { Port = 8443 }));
    }

    [Fact]
    public void Endpoint_resolves_versioned_paths_with_escaped_arguments()
    {
        // The argument value holds & and =, which must be escaped so that it stays one query value
        // instead of adding a page_size parameter.
        var uri = LinodeEndpoint.TryCreate(PluginRig.Row)!.Resolve("linode/instances", [new("page", "1&page_size=500")]);

        // Paths are placed under /v4 on the host.
        Assert.Equal("https://api.linode.com/v4/linode/instances?page=1%26page_size%3D500", uri.AbsoluteUri);
    }

    [Fact]
    public void Mapper_refuses_an_instance_without_an_id_and_a_page_without_paging()
    {
        // An instance whose id is null cannot be mapped.
        Assert.Throws<LinodeApiException>(() => LinodeWireMapper.ToInstance(
            new LinodeInstanceWire(null, "web", "running", "g6-nanode-1", "us-east", null, null, null, null)));
        // A page whose page count is null is refused, as is a page that holds a null item.
        Assert.Throws<LinodeApiException>(() => LinodeWireMapper.ToPage(
            new LinodePageWire<LinodeImageWire>([], 1, null, 0), LinodeWireMapper.ToImage));
        Assert.Throws<LinodeApiException>(() => LinodeWireMapper.ToPage(
            new LinodePageWire<LinodeImageWire>([null!], 1, 1, 1), LinodeWireMapper.ToImage));
    }

    [Fact]
    public void Mapper_reads_an_instance_with_its_public_address_and_sizes_in_bytes()
    {
        // The expected sizes follow from these wire numbers: memory 1024 becomes 1 << 30, disk
        // 25600 becomes 25 << 30 and transfer 1000 becomes 1000 << 30. So memory and disk are read
        // in MiB and transfer in GiB. The private-range IPv4 is skipped in favour of the public
        // one, and the IPv6 loses its /128 suffix.
        var instance = LinodeWireMapper.ToInstance(new LinodeInstanceWire(
            7, "web", "offline", "g6-nanode-1", "us-east", null, ["192.168.1.2", "203.0.113.8"], "2001:db8::7/128",
            new LinodeSpecsWire(Disk: 25600, Memory: 1024, Transfer: 1000, Vcpus: 1)));

        // Tags are copied from the mapped instance itself, so the record comparison checks every
        // other field.
        Assert.Equal(
            new LinodeInstance(7, "web", LinodeInstanceStatus.Offline, "g6-nanode-1", "us-east", instance.Tags,
                "203.0.113.8", "2001:db8::7", 1L << 30, 25L << 30, 1000L << 30, 1),
            instance);
    }

    [Fact]
    public void Mapper_drops_images_and_regions_a_customer_cannot_pick()
    {
        // Only the Debian entry survives. The private one has its third argument false, CentOS has
        // its fourth argument true, and Arch is not yet available.
        var page = LinodeWireMapper.ToPage(new LinodePageWire<LinodeImageWire>(
            [
                new("linode/debian12", "Debian 12", true, false, "available"),
                new("private/1", "golden", false, false, "available"),
                new("linode/centos7", "CentOS 7", true, true, "available"),
                new("linode/arch", "Arch", true, false, "creating"),
            ], 1, 2, 5), LinodeWireMapper.ToImage);

        Assert.Equal([new VirtualServerImage("linode/debian12", "Debian 12")], page.Items);
        // Page 1 of 2 turns into the string cursor "2" for the next page, and the total passes
        // through unchanged.
        Assert.Equal(("2", 5), (page.NextCursor, page.Total));
        // A region is kept when it offers Linodes and its status is ok. With these inputs the
        // country comes out null.
        Assert.Equal(new VirtualServerLocation("us-east", "Newark", null),
            LinodeWireMapper.ToLocation(new("us-east", "Newark", "USA", ["Linodes"], "ok")));
        // A region in outage, or one without the Linodes capability, maps to null and is left out.
        Assert.Null(LinodeWireMapper.ToLocation(new("us-west", "Fremont", "us", ["Linodes"], "outage")));
        Assert.Null(LinodeWireMapper.ToLocation(new("us-iad", "Washington", "us", ["Object Storage"], "ok")));
        // Stock keeps the plans in the asked region whose flag is true. A null flag counts as not
        // in stock, and other regions are ignored.
        Assert.Equal(["g6-nanode-1"], LinodeWireMapper.ToStock(
            [new("us-east", "g6-nanode-1", true), new("us-east", "g6-standard-1", null), new("eu-west", "g6-standard-2", true)],
            "us-east"));
    }

    [Fact]
    public async Task Sender_throws_for_an_answer_it_does_not_recognise_and_returns_a_known_refusal()
    {
        // A 404 with the known reason comes back as a result carrying Failure, not as an
        // exception.
        var missing = await Client(StubHandler.Answering(HttpStatusCode.NotFound, """{"errors":[{"reason":"Not found"}]}"""))
            .GetInstanceAsync(1, default);
        // A 503 is thrown as ServerError with the status code in its message. A 200 whose body is
        // not JSON is thrown as well.
        var broken = await Assert.ThrowsAsync<LinodeApiException>(() =>
            Client(StubHandler.Answering(HttpStatusCode.ServiceUnavailable, """{"errors":[{"reason":"down"}]}""")).GetInstanceAsync(1, default));
        var notJson = await Assert.ThrowsAsync<LinodeApiException>(() =>
            Client(StubHandler.Answering(HttpStatusCode.OK, "<html>")).GetInstanceAsync(1, default));

        Assert.Equal(LinodeFailure.NotFound, missing.Failure);
        Assert.Equal(LinodeApiFailureKind.ServerError, broken.Kind);
        Assert.Contains("HTTP 503", broken.Message);
        Assert.Contains("not the expected JSON", notJson.Message);
    }

    [Fact]
    public async Task Sender_refuses_redirects_foreign_answers_and_bodies_past_the_cap()
    {
        // A 302 is refused instead of followed.
        var redirect = StubHandler.Answering(HttpStatusCode.Found, "");
        // The response says it answers a request to another host, so the client rejects it even
        // though the status is 200.
        var foreign = new StubHandler((_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("{}"),
            RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://elsewhere.example/v4/linode/instances/1"),
        }));
        // The 64 leading spaces push the body past the 32-byte cap set below, although the JSON
        // itself is tiny.
        var large = StubHandler.Answering(HttpStatusCode.OK, new string(' ', 64) + "{}");

        Assert.Contains("redirect", (await Assert.ThrowsAsync<LinodeApiException>(() => Client(redirect).GetInstanceAsync(1, default))).Message);
        Assert.Contains("did not come from", (await Assert.ThrowsAsync<LinodeApiException>(() => Client(foreign).GetInstanceAsync(1, default))).Message);
        Assert.Contains("larger", (await Assert.ThrowsAsync<LinodeApiException>(() =>
            Client(large, LinodeLimits.Default with { MaxBodyBytes = 32 }).GetInstanceAsync(1, default))).Message);
    }

    [Fact]
    public async Task Sender_reports_a_deadline_passed_and_a_connection_refused()
    {
        // Waits until the client's deadline cancels the token. Task.Delay with an infinite timeout
        // only ends by cancelling, so the throw below is not reached.
        var silent = new StubHandler(async (_, ct) =>
        {
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException();
        });
        // Fails at send time the way a refused connection does.
        var refused = new StubHandler((_, _) => throw new HttpRequestException("Connection refused"));

        // A 50 ms deadline ends the silent request and is reported as TimedOut, not as a plain
        // cancellation.
        var late = await Assert.ThrowsAsync<LinodeApiException>(() =>
            Client(silent, LinodeLimits.Default with { Deadline = TimeSpan.FromMilliseconds(50) }).GetInstanceAsync(1, default));
        var away = await Assert.ThrowsAsync<LinodeApiException>(() => Client(refused).GetInstanceAsync(1, default));

        Assert.Equal(LinodeApiFailureKind.TimedOut, late.Kind);
        Assert.Equal(LinodeApiFailureKind.Unreachable, away.Kind);
    }

    /// <summary>
    /// Every client targets the rig's valid row. Only the handler and the limits vary, and the
    /// limits fall back to LinodeLimits.Default.
    /// </summary>
    private static LinodeApiClient Client(StubHandler handler, LinodeLimits? limits = null) =>
        new(new HttpClient(handler), LinodeEndpoint.TryCreate(PluginRig.Row)!, TimeProvider.System, NullLogger.Instance,
            limits ?? LinodeLimits.Default);
}
