using LightMiner.Core.Lan;
using LightMiner.Stubs;
using Microsoft.AspNetCore.Builder;

namespace LightMiner.Core.Tests;

/// <summary>
/// Two stand-in rigs on 127.0.0.2 and 127.0.0.3; discovery probes 127.0.0.0/24 only.
/// </summary>
public sealed class LanNodes : IAsyncLifetime
{
    private WebApplication[] nodes = [];

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("LIGHTMINER_LAN_SUBNET", "127.0.0.0/24");
        nodes = [await LanNodeStub.StartAsync("127.0.0.2", "rig-a"), await LanNodeStub.StartAsync("127.0.0.3", "rig-b")];
    }

    public async Task DisposeAsync()
    {
        foreach (var node in nodes) await node.DisposeAsync();
    }
}

public class LanControlTests(LanNodes nodes) : IClassFixture<LanNodes>, IDisposable
{
    private readonly LanNodes nodes = nodes;
    private readonly LanControlClient client = new();

    public void Dispose() => client.Dispose();

    [Fact]
    public async Task DiscoveryFindsBothRigsAndOnlyThem()
    {
        var found = await client.DiscoverAsync();

        Assert.Equal([("127.0.0.2", "rig-a"), ("127.0.0.3", "rig-b")], found.Select(node => (node.Ip, node.Hostname)));
    }

    [Fact]
    public async Task StartWithWorkerNameMinesAndStopStops()
    {
        using (await client.PostAsync("127.0.0.2", "/v1/mining/start", new { workerName = "farm-rig-a" })) { }
        var mining = await client.GetStatusAsync("127.0.0.2");
        var logs = await client.GetLogsAsync("127.0.0.2");
        using (await client.PostAsync("127.0.0.2", "/v1/mining/stop", new { })) { }
        var stopped = await client.GetStatusAsync("127.0.0.2");

        Assert.Equal(("127.0.0.2", "mining"), (mining.Ip, mining.Status));
        Assert.Contains(logs, line => line.Contains("farm-rig-a"));
        Assert.Equal("stopped", stopped.Status);
    }

    [Fact]
    public async Task MissingRigAndRefusedRequestThrow()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetStatusAsync("127.0.0.9"));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.PostAsync("127.0.0.3", "/v1/mining/fly", new { }));
    }
}
