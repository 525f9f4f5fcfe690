/*
 * Wraps the NVIDIA management library through P/Invoke. Each public call initialises NVML, does
 * its work and shuts it down in a finally, so no session outlives a call. ListGpus reads each
 * GPU's index, name, UUID and power limits in watts. ApplyBatch sets fan, power limit and core
 * clock offset on each GPU, found by UUID, and copies every successful change into the settings
 * maps. Every NVML result passes through Check, which turns a non-zero code into an exception.
 */
using System.Runtime.InteropServices;
using System.Text;
using LightMiner.Core.Models;

namespace LightMiner.Core.Monitoring;

/// <summary>
/// Lists and tunes NVIDIA GPUs through the NVIDIA management library (nvml.dll, libnvml.so).
/// </summary>
public static class NvmlGpuControl
{
    /// <summary>
    /// The runtime's native library probing adds the platform's prefix and suffix to this name.
    /// </summary>
    private const string Library = "nvml";

    /// <summary>
    /// The GPUs, or an empty list with the reason in <paramref name="problem"/> where NVML is
    /// missing or fails.
    /// </summary>
    public static IReadOnlyList<GpuInfo> ListGpus(out string? problem)
    {
        problem = null;
        try
        {
            // Init sits outside the inner try, so shutdown runs only after a successful init.
            Check(nvmlInit_v2(), "初始化 NVML");
            try
            {
                Check(nvmlDeviceGetCount_v2(out var count), "读取 GPU 数量");
                var gpus = new List<GpuInfo>();
                for (var index = 0; index < count; index++)
                {
                    Check(nvmlDeviceGetHandleByIndex_v2((uint)index, out var device), "读取 GPU");
                    // Each buffer's capacity of 96 is passed as the length NVML may fill.
                    var name = new StringBuilder(96);
                    var uuid = new StringBuilder(96);
                    Check(nvmlDeviceGetName(device, name, (uint)name.Capacity), "读取 GPU 名称");
                    Check(nvmlDeviceGetUUID(device, uuid, (uint)uuid.Capacity), "读取 GPU UUID");
                    // A GPU without power management has no limits; its values stay empty.
                    double? limit = nvmlDeviceGetPowerManagementLimit(device, out var milliwatts) == 0 ? milliwatts / 1000.0 : null;
                    // Minimum and maximum are both null when the query fails, so a GPU never has
                    // half a range.
                    var hasRange = nvmlDeviceGetPowerManagementLimitConstraints(device, out var minimum, out var maximum) == 0;
                    // NVML reports milliwatts, divided by 1000 into watts: 250000 becomes 250.
                    gpus.Add(new GpuInfo(index, name.ToString(), uuid.ToString(), limit,
                        hasRange ? minimum / 1000.0 : null, hasRange ? maximum / 1000.0 : null));
                }
                return gpus;
            }
            finally { nvmlShutdown(); }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            // Only a missing library, a missing entry point or a failed NVML call becomes a
            // problem; any other exception propagates.
            problem = exception is DllNotFoundException ? "未找到 NVIDIA 管理库（NVML），无法读取 GPU。" : exception.Message;
            return [];
        }
    }

    /// <summary>
    /// Applies every change, goes on past a GPU that fails, and records what was applied in the
    /// settings. Throws once at the end, naming every failure.
    /// </summary>
    public static void ApplyBatch(IEnumerable<GpuTuningChange> changes, AppSettings settings)
    {
        var failures = new List<string>();
        foreach (var change in changes)
        {
            // Each GPU gets its own NVML session, so one failure does not stop the rest.
            try { Apply(change); }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
            {
                failures.Add($"GPU #{change.Gpu.Index} {change.Gpu.Name}：{exception.Message}");
                continue;
            }
            // Settings are recorded only for GPUs whose changes all went through.
            var key = GpuSettingsKey.For(change.Gpu);
            // A null power limit removes the saved entry, in line with Apply restoring the default
            // limit.
            if (change.PowerLimit is { } power) settings.PowerLimits[key] = power;
            else settings.PowerLimits.Remove(key);
            // A null fan setting removes the saved entry, because Apply left the fans untouched.
            if (change.Fan is { } fan) settings.FanSettings[key] = fan;
            else settings.FanSettings.Remove(key);
            // The offset is always stored, 0 included.
            settings.ClockOffsets[key] = new ClockOffset { Core = change.CoreOffset };
        }
        // One exception lists every failure, one per line, after the successful changes were
        // recorded. Settings are changed here but not saved.
        if (failures.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, failures));
    }

    private static void Apply(GpuTuningChange change)
    {
        Check(nvmlInit_v2(), "初始化 NVML");
        try
        {
            // Found by UUID, so the same card is reached even if the index order changed since
            // listing.
            Check(nvmlDeviceGetHandleByUUID(change.Gpu.Uuid, out var device), "查找 GPU");
            if (change.Fan is { } fan)
            {
                Check(nvmlDeviceGetNumFans(device, out var fans), "读取风扇数量");
                for (uint index = 0; index < fans; index++)
                {
                    // 0 restores each fan's default; any other value sets that speed on every fan.
                    Check(fan == 0
                        ? nvmlDeviceSetDefaultFanSpeed_v2(device, index)
                        : nvmlDeviceSetFanSpeed_v2(device, index, (uint)fan), "设置风扇");
                }
            }
            uint milliwatts;
            // Watts are rounded to milliwatts, so 180.5 becomes 180500. Without a saved limit, the
            // card's default limit is read and written back, undoing an earlier change.
            if (change.PowerLimit is { } watts) milliwatts = (uint)Math.Round(watts * 1000);
            else Check(nvmlDeviceGetPowerManagementDefaultLimit(device, out milliwatts), "读取默认功耗限制");
            Check(nvmlDeviceSetPowerManagementLimit(device, milliwatts), "设置功耗限制");
            // Written on every apply, so an offset of 0 clears an earlier offset.
            Check(nvmlDeviceSetGpcClkVfOffset(device, change.CoreOffset), "设置核心频率偏移");
        }
        finally { nvmlShutdown(); }
    }

    private static void Check(int result, string action)
    {
        // Zero is NVML's success code; any other code becomes an InvalidOperationException
        // carrying nvmlErrorString's text.
        if (result != 0)
            throw new InvalidOperationException($"{action}失败（{Marshal.PtrToStringAnsi(nvmlErrorString(result))}）");
    }

    [DllImport(Library)] private static extern int nvmlInit_v2();
    [DllImport(Library)] private static extern int nvmlShutdown();
    [DllImport(Library)] private static extern IntPtr nvmlErrorString(int result);
    [DllImport(Library)] private static extern int nvmlDeviceGetCount_v2(out uint count);
    [DllImport(Library)] private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
    [DllImport(Library)] private static extern int nvmlDeviceGetHandleByUUID([MarshalAs(UnmanagedType.LPStr)] string uuid, out IntPtr device);
    [DllImport(Library)] private static extern int nvmlDeviceGetName(IntPtr device, [MarshalAs(UnmanagedType.LPStr)] StringBuilder name, uint length);
    [DllImport(Library)] private static extern int nvmlDeviceGetUUID(IntPtr device, [MarshalAs(UnmanagedType.LPStr)] StringBuilder uuid, uint length);
    [DllImport(Library)] private static extern int nvmlDeviceGetPowerManagementLimit(IntPtr device, out uint milliwatts);
    [DllImport(Library)] private static extern int nvmlDeviceGetPowerManagementLimitConstraints(IntPtr device, out uint minimum, out uint maximum);
    [DllImport(Library)] private static extern int nvmlDeviceGetPowerManagementDefaultLimit(IntPtr device, out uint milliwatts);
    [DllImport(Library)] private static extern int nvmlDeviceSetPowerManagementLimit(IntPtr device, uint milliwatts);
    [DllImport(Library)] private static extern int nvmlDeviceGetNumFans(IntPtr device, out uint fans);
    [DllImport(Library)] private static extern int nvmlDeviceSetFanSpeed_v2(IntPtr device, uint fan, uint speed);
    [DllImport(Library)] private static extern int nvmlDeviceSetDefaultFanSpeed_v2(IntPtr device, uint fan);
    [DllImport(Library)] private static extern int nvmlDeviceSetGpcClkVfOffset(IntPtr device, int offset);
}
