/*
 * Shows one editable tuning row per GPU, filled from the view model's saved power, fan and clock
 * settings, and sends the edited values back as a single batch. The constructor orders GPUs by
 * index, turns saved values into text and binds the rows to the grid. On apply, every row is
 * checked before anything is sent, and the first bad field stops the apply with a dialog. Valid
 * rows become GpuTuningChange records in one call, settings are persisted afterward, and the
 * window closes with true only if that call did not throw.
 */
using System.Globalization;
using System.Windows;
using LightMiner.App.ViewModels;
using LightMiner.Core.Monitoring;

namespace LightMiner.App;

public partial class GpuTuningWindow : GlassWindow
{
    private readonly MainWindowViewModel viewModel;
    /// <summary>
    /// The grid edits these objects in place, and OnApply reads the typed text back from them.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<TuningRow> rows = new();

    public GpuTuningWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        foreach (var gpu in viewModel.GpuModels.OrderBy(gpu => gpu.Index))
        {
            // A saved power of 0 or less is shown as blank, because only values above 0 are
            // formatted.
            GpuSettingsKey.TryGetValue(viewModel.Settings.PowerLimits, gpu, out var savedPower);
            // The fan uses the returned flag rather than the value, so a saved fan of 0 still
            // shows "0" instead of blank.
            var hasSavedFan = GpuSettingsKey.TryGetValue(viewModel.Settings.FanSettings, gpu, out var savedFan);
            GpuSettingsKey.TryGetValue(viewModel.Settings.ClockOffsets, gpu, out var clockOffset);
            rows.Add(new TuningRow
            {
                Gpu = gpu, Index = gpu.Index, Name = gpu.Name,
                RequestedFan = hasSavedFan ? savedFan.ToString(CultureInfo.InvariantCulture) : string.Empty,
                CurrentPowerLimit = gpu.PowerLimitWatts?.ToString("0.##", CultureInfo.InvariantCulture) ?? "--",
                RequestedPowerLimit = savedPower > 0 ? savedPower.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty,
                CoreOffset = clockOffset?.Core.ToString(CultureInfo.InvariantCulture) ?? "0",
                MinimumPower = gpu.MinimumPowerLimitWatts,
                MaximumPower = gpu.MaximumPowerLimitWatts
            });
        }

        TuningGrid.ItemsSource = rows;
    }

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        var applyErrors = new List<string>();
        foreach (var row in rows)
        {
            // Fan may be blank, 0, or 30–100. For example, 25 and 101 are rejected, while 0 and 30
            // pass.
            if (!string.IsNullOrWhiteSpace(row.RequestedFan) &&
                (!int.TryParse(row.RequestedFan, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fan) ||
                 fan != 0 && (fan is < 30 or > 100)))
            {
                GlassDialog.Show($"GPU #{row.Index} 的风扇必须留空、填 0，或填写 30–100 之间的整数。", "轻放矿工");
                return;
            }

            // Core offset is required: a blank cell fails the parse, so the apply stops.
            if (!int.TryParse(row.CoreOffset, NumberStyles.Integer, CultureInfo.InvariantCulture, out var coreOffset) ||
                coreOffset is < -1000 or > 2000)
            {
                GlassDialog.Show($"GPU #{row.Index} 的核心偏移必须是 -1000 到 2000 之间的整数。", "轻放矿工");
                return;
            }

            // When MinimumPower or MaximumPower is null, the lifted comparison is false, so that
            // bound is not enforced. With a range of 100–300 W, 350 is rejected and 0 is accepted.
            if (!string.IsNullOrWhiteSpace(row.RequestedPowerLimit) &&
                (!double.TryParse(row.RequestedPowerLimit, NumberStyles.Float, CultureInfo.InvariantCulture, out var power) ||
                 power < 0 || (power > 0 && (power < row.MinimumPower || power > row.MaximumPower))))
            {
                GlassDialog.Show($"GPU #{row.Index} 的功耗限制无效，填 0 恢复默认；手动范围为 {row.MinimumPower:0.##}–{row.MaximumPower:0.##} W。", "轻放矿工");
                return;
            }
        }

        // Disabling the window during the await keeps a second click from starting another batch.
        IsEnabled = false;
        try
        {
            var changes = new List<GpuTuningChange>(rows.Count);
            foreach (var row in rows)
            {
                int? fan = string.IsNullOrWhiteSpace(row.RequestedFan)
                    ? null
                    : int.Parse(row.RequestedFan, CultureInfo.InvariantCulture);
                // A power of "0" becomes null, the same as blank, which asks for no manual limit.
                double? power = string.IsNullOrWhiteSpace(row.RequestedPowerLimit)
                    ? null
                    : double.Parse(row.RequestedPowerLimit, CultureInfo.InvariantCulture) is var value && value > 0 ? value : null;
                var coreOffset = int.Parse(row.CoreOffset, CultureInfo.InvariantCulture);
                changes.Add(new GpuTuningChange(row.Gpu, fan, power, coreOffset));
            }

            try
            {
                await viewModel.ApplyGpuTuningBatchAsync(changes);
            }
            catch (Exception ex)
            {
                // The exception is recorded rather than rethrown, so the finally block and
                // persisting still run.
                applyErrors.Add(ex.Message);
            }
        }
        finally
        {
            IsEnabled = true;
        }

        // Settings are persisted even when the batch call failed.
        viewModel.PersistSettings();
        if (applyErrors.Count > 0)
        {
            GlassDialog.Show(string.Join(Environment.NewLine, applyErrors), "轻放矿工",
                icon: MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }

    /// <summary>
    /// The editable fields are strings so the grid accepts any text, and OnApply does the
    /// validation.
    /// </summary>
    private sealed class TuningRow
    {
        public required GpuInfo Gpu { get; init; }
        public int Index { get; init; }
        public string Name { get; init; } = string.Empty;
        public string RequestedFan { get; set; } = string.Empty;
        public string CurrentPowerLimit { get; init; } = string.Empty;
        public string RequestedPowerLimit { get; set; } = string.Empty;
        public string CoreOffset { get; set; } = "0";
        public double? MinimumPower { get; init; }
        public double? MaximumPower { get; init; }
    }
}
