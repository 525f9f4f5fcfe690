using System.Runtime.InteropServices;
using LightMiner.Core.Models;
using LightMiner.Core.Monitoring;

namespace LightMiner.Core.Tests;

/// <summary>
/// Runs against the NVML stand-in (stubs/nvml), built into the test output as libnvml.so.
/// </summary>
public class GpuTuningTests : IDisposable
{
    private readonly string callLog = Path.GetTempFileName();

    public GpuTuningTests()
    {
        // The stand-in reads the variable through the C library, which Environment does not reach.
        setenv("NVML_STUB_LOG", callLog, 1);
    }

    public void Dispose() => File.Delete(callLog);

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static IReadOnlyList<GpuInfo> List()
    {
        var gpus = NvmlGpuControl.ListGpus(out var problem);
        Assert.Null(problem);
        return gpus;
    }

    [Fact]
    public void ListShowsBothGpusWithTheirLimits()
    {
        var gpus = List();

        Assert.Equal([0, 1], gpus.Select(gpu => gpu.Index));
        Assert.Contains("RTX 3060", gpus[0].Name);
        Assert.Equal((100, 200), (gpus[0].MinimumPowerLimitWatts, gpus[0].MaximumPowerLimitWatts));
        Assert.NotNull(gpus[1].PowerLimitWatts);
    }

    [Fact]
    public void BatchSetsPowerFanAndOffsetThenNullAndZeroRestoreDefaults()
    {
        var gpu = List()[0];
        var settings = new AppSettings();

        NvmlGpuControl.ApplyBatch([new GpuTuningChange(gpu, 70, 150, 100)], settings);

        Assert.Equal(150, List()[0].PowerLimitWatts);
        var calls = File.ReadAllText(callLog);
        Assert.Contains($"{gpu.Uuid} fan 1 speed 70", calls);
        Assert.Contains($"{gpu.Uuid} offset 100 MHz", calls);
        Assert.Equal((150d, 70, 100), (settings.PowerLimits[gpu.Uuid], settings.FanSettings[gpu.Uuid], settings.ClockOffsets[gpu.Uuid].Core));

        NvmlGpuControl.ApplyBatch([new GpuTuningChange(gpu, 0, null, 0)], settings);

        Assert.Equal(170, List()[0].PowerLimitWatts);
        Assert.Contains($"{gpu.Uuid} fan 0 auto", File.ReadAllText(callLog));
        Assert.False(settings.PowerLimits.ContainsKey(gpu.Uuid));
    }

    [Fact]
    public void FailingGpuDoesNotStopTheOtherAndIsNamed()
    {
        var gpus = List();
        var settings = new AppSettings();

        var error = Assert.Throws<InvalidOperationException>(() => NvmlGpuControl.ApplyBatch(
            [new GpuTuningChange(gpus[0], null, 500, 0), new GpuTuningChange(gpus[1], null, 200, 0)], settings));

        Assert.Contains($"GPU #0 {gpus[0].Name}", error.Message);
        Assert.Contains("Invalid Argument", error.Message);
        Assert.DoesNotContain("GPU #1", error.Message);
        Assert.Equal(200, List()[1].PowerLimitWatts);
        Assert.Equal([gpus[1].Uuid], settings.PowerLimits.Keys);
    }

    [Fact]
    public void SavedValuesFollowTheUuidToAnotherSlot()
    {
        var gpu = List()[1];
        var settings = new AppSettings { FanSettings = { [GpuSettingsKey.For(gpu)] = 60 } };

        Assert.True(GpuSettingsKey.TryGetValue(settings.FanSettings, gpu with { Index = 0 }, out var fan));
        Assert.Equal(60, fan);
        Assert.False(GpuSettingsKey.TryGetValue(settings.FanSettings, List()[0] with { Index = 1 }, out _));
    }
}
