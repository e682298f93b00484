using System.Net;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Linode.StandIn;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Linode.Tests;

/// <summary>The system clock, but a poll interval passes at once, so a job's waits cost no real time.</summary>
internal sealed class PollingClock : TimeProvider
{
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        System.CreateTimer(callback, state, dueTime == LinodePolling.Interval ? TimeSpan.Zero : dueTime, period);
}

/// <summary>A handler that answers with the function it is given and counts the requests.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public int Requests { get; private set; }

    public static StubHandler Answering(HttpStatusCode status, string body) =>
        new((request, _) => Task.FromResult(new HttpResponseMessage(status)
        {
            Content = new StringContent(body),
            RequestMessage = request,
        }));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests++;
        return answer(request, ct);
    }
}

/// <summary>The plug-in as the example builds it, over the Linode stand-in and an in-memory store.</summary>
internal sealed class PluginRig
{
    public const string Token = "standin-token-5f2c9a";
    public static readonly PanelServerConnection Row = new("api.linode.com", 443, true, Token);
    public static readonly PanelService Web = new(7, "1001");
    public static readonly PanelService Db = new(8, "1002");

    public PluginRig(HttpMessageHandler? handler = null)
    {
        Plugin = new LinodePlugin(new HttpClient(handler ?? Linode), Store, NullLogger.Instance, new PollingClock());
    }

    public LinodeStandInHandler Linode { get; } = new(LinodeStandInHandler.DefaultAccountFile);

    public InMemoryPluginStore Store { get; } = new();

    public LinodePlugin Plugin { get; }

    public StandInInstance Instance(long id) => Linode.Account.Instances.Single(instance => instance.Id == id);
}
