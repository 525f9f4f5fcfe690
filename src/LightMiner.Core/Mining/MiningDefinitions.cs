using System.Text.Json;

namespace LightMiner.Core.Mining;

public sealed record CoinDefinition(string Name, string Algorithm, IReadOnlyList<string> Pools);

public sealed record KernelDefinition(string Name, string Executable, string Arguments)
{
    /// <summary>
    /// The kernel's own command line with the placeholders filled in.
    /// </summary>
    public string FillArguments(string algorithm, string pool, string wallet, string worker) => Arguments
        .Replace("{algorithm}", algorithm, StringComparison.Ordinal)
        .Replace("{pool}", pool, StringComparison.Ordinal)
        .Replace("{wallet}", wallet, StringComparison.Ordinal)
        .Replace("{worker}", worker, StringComparison.Ordinal);
}

/// <summary>
/// The coins, pools and kernel command lines of mining.json, shipped beside the program.
/// </summary>
public sealed record MiningDefinitions(IReadOnlyList<CoinDefinition> Coins, IReadOnlyList<KernelDefinition> Kernels)
{
    public static MiningDefinitions Load() => JsonSerializer.Deserialize<MiningDefinitions>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mining.json")),
        new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    /// <summary>
    /// A package "lolminer-1.98" is launched with the kernel definition named "lolminer".
    /// </summary>
    public KernelDefinition KernelFor(InstalledKernelPackage package) =>
        Kernels.FirstOrDefault(kernel => kernel.Name.Equals(package.Name, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException($"没有内核“{package.Name}”的启动定义，无法启动 {package.DirectoryName}。");
}
