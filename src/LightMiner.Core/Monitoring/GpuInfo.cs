using System.Diagnostics.CodeAnalysis;

namespace LightMiner.Core.Monitoring;

/// <summary>
/// One NVIDIA GPU as NVML lists it; power values are in watts.
/// </summary>
public sealed record GpuInfo(int Index, string Name, string Uuid, double? PowerLimitWatts, double? MinimumPowerLimitWatts, double? MaximumPowerLimitWatts);

/// <summary>
/// Fan: null leaves it alone, 0 is automatic. Power: null is the GPU's default limit.
/// </summary>
public sealed record GpuTuningChange(GpuInfo Gpu, int? Fan, double? PowerLimit, int CoreOffset);

/// <summary>
/// Saved per-GPU values are keyed by the GPU's UUID, so they follow the card and not its slot.
/// </summary>
public static class GpuSettingsKey
{
    public static string For(GpuInfo gpu) => gpu.Uuid;

    public static bool TryGetValue<T>(Dictionary<string, T> values, GpuInfo gpu, [MaybeNullWhen(false)] out T value) =>
        values.TryGetValue(For(gpu), out value);
}
