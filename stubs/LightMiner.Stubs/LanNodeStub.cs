using LightMiner.Core.Lan;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LightMiner.Stubs;

/// <summary>
/// Stand-in for one rig running the program's LAN agent: answers the LAN API on its loopback
/// address with its own state, mining or stopped.
/// </summary>
public static class LanNodeStub
{
    public static async Task<WebApplication> StartAsync(string ip, string hostname)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://{ip}:{LanControlClient.Port}");
        var app = builder.Build();
        var node = new NodeState();
        app.MapGet("/v1/status", () => node.Status(hostname));
        app.MapGet("/v1/logs", () => new { lines = node.Lines() });
        app.MapPost("/v1/mining/{action}", async (string action, HttpRequest request) =>
        {
            var body = await request.ReadFromJsonAsync<ActionBody>() ?? new ActionBody(null);
            return node.Act(action, body.WorkerName) ? Results.Ok(new { }) : Results.NotFound();
        });
        await app.StartAsync();
        return app;
    }

    private sealed record ActionBody(string? WorkerName);

    private sealed class NodeState
    {
        private readonly object gate = new();
        private readonly List<string> log = [];
        private DateTime? miningSince;
        private int acceptedBefore;
        private string workerName = "default";

        public object Status(string hostname)
        {
            lock (gate)
            {
                var mining = miningSince is not null;
                return new
                {
                    hostname,
                    version = "1.0.0",
                    status = mining ? "mining" : "stopped",
                    statusText = mining ? $"挖矿中（{workerName}）" : "已停止",
                    kernel = mining ? "lolminer-1.98" : string.Empty,
                    hashrate = mining ? "52.3 MH/s" : "--",
                    powerWatts = mining ? 118.5 : 0,
                    accepted = Accepted()
                };
            }
        }

        public string[] Lines()
        {
            lock (gate) return [.. log];
        }

        public bool Act(string action, string? worker)
        {
            lock (gate)
            {
                if (action is not ("start" or "stop" or "restart")) return false;
                log.Add($"{DateTime.Now:HH:mm:ss} 收到 {action}" + (worker is null ? string.Empty : $"，矿工名 {worker}"));
                acceptedBefore = Accepted();
                miningSince = action == "stop" ? null : DateTime.UtcNow;
                if (worker is not null) workerName = worker;
                return true;
            }
        }

        // One more accepted share for every two seconds of mining.
        private int Accepted() => acceptedBefore + (miningSince is { } since ? (int)((DateTime.UtcNow - since).TotalSeconds / 2) : 0);
    }
}
