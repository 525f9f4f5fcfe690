/*
 * Lets the user edit the view model's settings object in a modal dialog. The constructor copies
 * each setting into its control. OnSave validates the two text fields, writes the controls back
 * into that same settings object, applies the startup registration and persists, and sets
 * DialogResult only when both of those succeed. The other handlers either launch external tools
 * through the shell or call view-model operations for exporting diagnostics and clearing personal
 * data, with the window disabled while those async calls run.
 */
using System;
using System.Windows;
using LightMiner.App.ViewModels;

namespace LightMiner.App;

public partial class SettingsWindow : GlassWindow
{
    /// <summary>
    /// Fixed download link that OnDownloadVcRuntime hands to the shell, which opens it with the
    /// default handler.
    /// </summary>
    private const string VcRuntimeUrl = "https://download.visualstudio.microsoft.com/download/pr/ebdab8e5-1d7b-4d9f-a11b-cbb1720c3b12/843068991DAAA1F73AD9F6239BCE4D0F6A07A51F18C37EA2A867E9BECA71295C/VC_redist.x64.exe";

    private readonly MainWindowViewModel viewModel;

    public SettingsWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        DataContext = viewModel;
        var settings = viewModel.Settings;
        AutoStartCheckBox.IsChecked = settings.AutoStart;
        AutoStartDelayTextBox.Text = settings.AutoStartDelaySeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SystemStartupCheckBox.IsChecked = settings.SystemStartup;
        HideHotkeyCheckBox.IsChecked = settings.HideHotkey;
        ApplyTuningCheckBox.IsChecked = settings.ClockApplyOnStart;
        EnergyStatsCheckBox.IsChecked = settings.EnergyStats;
        PlaintextFallbackCheckBox.IsChecked = settings.AllowPlaintextFallback;
        ElectricityPriceTextBox.Text = settings.ElectricityPrice;
        // Selects index 1 for "hardware" in any letter case and index 0 for any other value;
        // OnSave reads the chosen item's Tag back, not the index.
        RenderModeComboBox.SelectedIndex = settings.RenderMode.Equals("hardware", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Rejects non-integer text and values outside 0–3600 before anything is written, so a
        // failed check leaves the settings untouched; for example, "-5" or "4000" shows the dialog
        // and returns.
        if (!int.TryParse(AutoStartDelayTextBox.Text, out var delay) || delay is < 0 or > 3600)
        {
            GlassDialog.Show("自动启动延迟必须是 0–3600 之间的整数。", "轻放矿工");
            return;
        }
        // Parsed with the invariant culture and Float style, which allows no group separators, so
        // "0,5" fails while "0.5" and "5e-1" pass.
        if (!double.TryParse(ElectricityPriceTextBox.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var electricityPrice) || electricityPrice < 0)
        {
            GlassDialog.Show("电价必须是大于或等于 0 的数字。", "轻放矿工");
            return;
        }
        // From here the settings object is changed in place, so if persisting fails below, these
        // values stay changed in memory even though DialogResult is not set.
        var settings = viewModel.Settings;
        settings.AutoStart = AutoStartCheckBox.IsChecked == true;
        settings.AutoStartDelaySeconds = delay;
        settings.SystemStartup = SystemStartupCheckBox.IsChecked == true;
        settings.HideHotkey = HideHotkeyCheckBox.IsChecked == true;
        settings.ClockApplyOnStart = ApplyTuningCheckBox.IsChecked == true;
        settings.EnergyStats = EnergyStatsCheckBox.IsChecked == true;
        // The plaintext-fallback choice is taken only while mining is stopped; during mining the
        // checkbox is ignored and the stored value is kept.
        if (!viewModel.IsMining)
        {
            settings.AllowPlaintextFallback = PlaintextFallbackCheckBox.IsChecked == true;
        }
        // Stored as text with at most four decimals; for example, 0.123456 becomes "0.1235" and
        // 1.0 becomes "1".
        settings.ElectricityPrice = electricityPrice.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        // Falls back to "software" when no item is selected or the selected item's Tag is not a
        // string.
        settings.RenderMode = (RenderModeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "software";
        try
        {
            // Startup registration runs before persisting; if either call throws, the error is
            // shown and the dialog stays open.
            WindowsStartupRegistration.Apply(settings.SystemStartup);
            viewModel.PersistSettings();
            DialogResult = true;
        }
        catch (Exception exception)
        {
            GlassDialog.Show("保存设置失败：" + exception.Message, "轻放矿工", icon: MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The path is quoted so that a directory containing spaces reaches explorer as one argument.
    /// </summary>
    private void OnOpenDataDirectory(object sender, RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{viewModel.Paths.DataDirectory}\"") { UseShellExecute = true });

    private void OnOpenInstallDirectory(object sender, RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{viewModel.Paths.InstallDirectory}\"") { UseShellExecute = true });

    private void OnOpenVirtualMemory(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("SystemPropertiesAdvanced.exe") { UseShellExecute = true });
    }

    private void OnDownloadVcRuntime(object sender, RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(VcRuntimeUrl) { UseShellExecute = true });

    private async void OnExportDiagnostics(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出轻放矿工诊断包",
            Filter = "ZIP 诊断包 (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = $"QFminer-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        // Cancelling the file dialog ends the handler without exporting anything.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // Disabling the window during the await blocks a second export or other actions; the
            // finally block re-enables it on both success and failure.
            IsEnabled = false;
            await viewModel.ExportDiagnosticsAsync(dialog.FileName);
            GlassDialog.Show("诊断包已导出。包内不包含钱包地址，最近界面日志中的钱包也已隐藏。",
                "轻放矿工", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            GlassDialog.Show("导出诊断包失败：" + exception.Message, "轻放矿工",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void OnAddDefenderExclusion(object sender, RoutedEventArgs e)
    {
        if (GlassDialog.Show(
                $"是否将 {viewModel.Paths.MinerDirectory} 添加到 Windows 安全中心排除项？\n\n" +
                "仅在内核被误隔离时使用此功能。",
                "轻放矿工", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Single quotes are doubled because the path is placed inside a PowerShell single-quoted
        // string, where '' stands for one quote; for example, C:\a'b becomes C:\a''b.
        var path = viewModel.Paths.MinerDirectory.Replace("'", "''", StringComparison.Ordinal);
        // The "runas" verb asks for elevation, which Add-MpPreference needs. Declining that prompt
        // makes Process.Start throw.
        try
        {
            // Only failures to start the process reach the catch; the command's own outcome is not
            // read.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "
                            + $"\"Add-MpPreference -ExclusionPath '{path}'\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
        }
        catch (Exception exception)
        {
            GlassDialog.Show("添加排除项失败：" + exception.Message, "轻放矿工", icon: MessageBoxImage.Error);
        }
    }

    private async void OnClearPersonalData(object sender, RoutedEventArgs e)
    {
        if (GlassDialog.Show("确定清除当前用户的钱包、设置、缓存和日志吗？\n\n已下载内核会保留，挖矿将停止，程序随后退出。",
                "清除个人数据", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Owner is captured before the await so the owning window can still be closed after
            // this one closes.
            var owner = Owner;
            IsEnabled = false;
            await viewModel.ClearPersonalDataAsync();
            Close();
            owner?.Close();
        }
        catch (Exception exception)
        {
            // On failure the window is re-enabled and left open, so the user can read the error
            // and retry.
            IsEnabled = true;
            GlassDialog.Show("清除个人数据失败：" + exception.Message, "轻放矿工", icon: MessageBoxImage.Error);
        }
    }
}
