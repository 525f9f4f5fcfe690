/*
 * Finds and queries other rigs' LAN agents over HTTP on port 18650. DiscoverAsync builds a host
 * list from the machine's up, non-loopback IPv4 addresses, or from LIGHTMINER_LAN_SUBNET. It asks
 * each host for /v1/status with a two-second limit and keeps the nodes that answer. All requests
 * share one HttpClient with a ten-second timeout and the web JSON defaults: camelCase names, read
 * case-insensitively.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace LightMiner.Core.Lan;

/// <summary>
/// A rig's status as its LAN agent reports it.
/// </summary>
public sealed class ControlNode
{
    /// <summary>
    /// Set by GetStatusAsync to the address that was asked, overwriting any value in the reply.
    /// </summary>
    public string Ip { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public string Kernel { get; set; } = string.Empty;
    /// <summary>
    /// Shows -- until a reply supplies a rate.
    /// </summary>
    public string Hashrate { get; set; } = "--";
    public double PowerWatts { get; set; }
    public int Accepted { get; set; }
}

/// <summary>
/// Talks to the LAN agent of other rigs over plain HTTP on one fixed port.
/// </summary>
public sealed class LanControlClient : IDisposable
{
    public const int Port = 18650;
    private static readonly TimeSpan probeTimeout = TimeSpan.FromSeconds(2);
    private static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<ControlNode> GetStatusAsync(string ip, CancellationToken token = default)
    {
        // An HTTP error or bad JSON throws from GetFromJsonAsync; a reply of JSON null throws
        // InvalidDataException.
        var node = await httpClient.GetFromJsonAsync<ControlNode>(Address(ip, "/v1/status"), jsonOptions, token)
            ?? throw new InvalidDataException($"{ip} 没有返回状态。");
        node.Ip = ip;
        return node;
    }

    public async Task<IReadOnlyList<string>> GetLogsAsync(string ip)
    {
        // Takes no token, so only the client's ten-second timeout bounds it.
        var logs = await httpClient.GetFromJsonAsync<LogLines>(Address(ip, "/v1/logs"), jsonOptions);
        // A null body or a missing lines array gives an empty list.
        return logs?.Lines ?? [];
    }

    /// <summary>
    /// Posts the body as JSON; a non-2xx answer throws. The caller disposes the response.
    /// </summary>
    public async Task<HttpResponseMessage> PostAsync(string ip, string path, object body)
    {
        var response = await httpClient.PostAsJsonAsync(Address(ip, path), body, jsonOptions);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            // The status code goes into the exception, so callers can tell a refusal from a
            // network failure.
            throw new HttpRequestException($"{ip} 拒绝了请求（HTTP {(int)response.StatusCode}）。", null, response.StatusCode);
        }
        return response;
    }

    /// <summary>
    /// Probes every host of the machine's IPv4 subnets (or of LIGHTMINER_LAN_SUBNET) in parallel
    /// and returns the rigs that answered, ordered by address.
    /// </summary>
    public async Task<IReadOnlyList<ControlNode>> DiscoverAsync()
    {
        // Every probe starts at once: up to 254 concurrent requests for each /24 subnet.
        var answers = await Task.WhenAll(ProbeAddresses().Select(async address =>
        {
            // Each probe gets its own two-second limit, shorter than the client's ten-second
            // timeout.
            using var timeout = new CancellationTokenSource(probeTimeout);
            try { return await GetStatusAsync(address.ToString(), timeout.Token); }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException)
            {
                // Only failures meaning no agent answered become null; any other exception fails
                // the whole discovery.
                return null;
            }
        }));
        return [.. answers.OfType<ControlNode>().OrderBy(node => ToNumber(IPAddress.Parse(node.Ip)))];
    }

    public void Dispose() => httpClient.Dispose();

    private static Uri Address(string ip, string path)
    {
        // An IPv6 literal goes in brackets.
        var host = IPAddress.TryParse(ip, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{ip}]" : ip;
        return new Uri($"http://{host}:{Port}{path}");
    }

    private static IEnumerable<IPAddress> ProbeAddresses()
    {
        var configured = Environment.GetEnvironmentVariable("LIGHTMINER_LAN_SUBNET");
        // A malformed variable makes IPNetwork.Parse throw out of DiscoverAsync.
        var setting = string.IsNullOrWhiteSpace(configured) ? (IPNetwork?)null : IPNetwork.Parse(configured);
        IEnumerable<(IPAddress Address, int PrefixLength)> subnets = setting is not { } subnet
            ? NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(unicast => (unicast.Address, unicast.PrefixLength))
            : [(subnet.BaseAddress, subnet.PrefixLength)];
        // A sorted set merges the hosts of adapters on the same subnet and yields them in address
        // order.
        var hosts = new SortedSet<uint>();
        foreach (var (address, prefixLength) in subnets)
        {
            // Each subnet is capped at /24, so a large network is not probed whole.
            var hostBits = 32 - Math.Max(prefixLength, 24);
            // Example: prefix 16 is capped to 24, so hostBits is 8 and the mask is 255.255.255.0.
            var mask = uint.MaxValue << hostBits;
            var network = ToNumber(address) & mask;
            // Skips host 0 and the all-ones host. A /24 gives hosts 1 to 254, a /30 only hosts 1
            // and 2, and a /31 or /32 none.
            for (uint host = 1; host < (1u << hostBits) - 1; host++)
                hosts.Add(network | host);
        }
        return hosts.Select(host =>
        {
            var bytes = new byte[4];
            // Big-endian writes the number back in dotted order, the reverse of ToNumber.
            BinaryPrimitives.WriteUInt32BigEndian(bytes, host);
            return new IPAddress(bytes);
        });
    }

    private static uint ToNumber(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());

    private sealed record LogLines(List<string>? Lines);
}
