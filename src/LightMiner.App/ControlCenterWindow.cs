/*
 * Lists LAN miner nodes in a grid and runs operations on them: discovery, adding one node by typed
 * IP, refreshing, start, stop and restart requests, and reading logs. Every operation runs through
 * RunBusyAsync, which disables the window, shows a status line, and turns any exception into a
 * status message plus an error entry on the shared view model. Batch actions go through
 * RunForSelectedAsync, which takes a snapshot of the selection and keeps going when one node
 * fails, counting the failures instead. Each row is a NodeRow whose notifying properties are
 * refreshed in place from a ControlNode. The client is created with the window and disposed when
 * it closes.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LightMiner.App.ViewModels;
using LightMiner.Core.Lan;

namespace LightMiner.App;

public partial class ControlCenterWindow : GlassWindow
{
    private readonly MainWindowViewModel viewModel;
    private readonly LanControlClient client;
    /// <summary>
    /// The grid's item source; it is only cleared, appended to or updated in place, so the binding
    /// set in the constructor stays valid.
    /// </summary>
    private readonly ObservableCollection<NodeRow> rows = [];

    public ControlCenterWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        client = new LanControlClient();
        NodeGrid.ItemsSource = rows;
        Closed += (_, _) => client.Dispose();
    }

    private async void OnDiscover(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync("正在搜索局域网矿机…", async () =>
        {
            var discovered = await client.DiscoverAsync();
            // The clear runs only after discovery returns, so a failed discovery throws past it
            // and the previous list stays visible.
            rows.Clear();
            foreach (var node in discovered)
                rows.Add(NodeRow.From(node));
            StatusText.Text = $"发现 {rows.Count} 台矿机。";
        });
    }

    private async void OnAddManual(object sender, RoutedEventArgs e)
    {
        var ip = ManualIpTextBox.Text.Trim();
        // The parsed address is discarded; the trimmed text itself is what gets queried and stored
        // as the row's Ip.
        if (!IPAddress.TryParse(ip, out _))
        {
            GlassDialog.Show("请输入有效的 IPv4 或 IPv6 地址。", "轻放矿工");
            return;
        }

        await RunBusyAsync($"正在查询 {ip}…", async () =>
        {
            var node = await client.GetStatusAsync(ip);
            // Upsert updates the existing row when this IP is already listed, so adding the same
            // node twice does not duplicate it.
            Upsert(node);
            StatusText.Text = $"已添加 {node.Hostname}。";
        });
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await RunForSelectedAsync(async row =>
        {
            var node = await client.GetStatusAsync(row.Ip);
            row.Update(node);
        });
    }

    private async void OnStart(object sender, RoutedEventArgs e) => await SendActionAsync("/v1/mining/start");
    private async void OnStop(object sender, RoutedEventArgs e) => await SendActionAsync("/v1/mining/stop");
    private async void OnRestart(object sender, RoutedEventArgs e) => await SendActionAsync("/v1/mining/restart");

    private async void OnLogs(object sender, RoutedEventArgs e)
    {
        if (NodeGrid.SelectedItem is not NodeRow row)
        {
            GlassDialog.Show("请先选择一台矿机。", "轻放矿工");
            return;
        }

        await RunBusyAsync($"正在读取 {row.Hostname} 日志…", async () =>
        {
            var lines = await client.GetLogsAsync(row.Ip);
            var window = new Window
            {
                Title = $"{row.Hostname} 运行日志",
                Owner = this,
                Width = 760,
                Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new TextBox
                {
                    Text = string.Join(Environment.NewLine, lines),
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
                }
            };
            window.ShowDialog();
        });
    }

    private async Task SendActionAsync(string path)
    {
        await RunForSelectedAsync(async row =>
        {
            var prefix = WorkerPrefixTextBox.Text.Trim();
            // An empty prefix sends an empty JSON object; otherwise the worker name is
            // prefix-hostname with both parts sanitized, e.g. prefix "farm A" and hostname "rig
            // 01" give "farm-A-rig-01". The prefix box is read again for each row.
            object body = string.IsNullOrWhiteSpace(prefix)
                ? new { }
                : new { workerName = $"{SanitizeWorkerPart(prefix)}-{SanitizeWorkerPart(row.Hostname)}" };
            using var response = await client.PostAsync(row.Ip, path, body);
            // Status is re-read after the post so the row shows the node's state after the action.
            var node = await client.GetStatusAsync(row.Ip);
            row.Update(node);
        });
    }

    private async Task RunForSelectedAsync(Func<NodeRow, Task> action)
    {
        // The selection is copied to an array so changes to the grid's selection during the awaits
        // below do not affect the loop.
        var selected = NodeGrid.SelectedItems.Cast<NodeRow>().ToArray();
        if (selected.Length == 0)
        {
            GlassDialog.Show("请至少选择一台矿机。", "轻放矿工");
            return;
        }

        await RunBusyAsync($"正在处理 {selected.Length} 台矿机…", async () =>
        {
            var failures = 0;
            foreach (var row in selected)
            {
                // Each node's exception is caught here, so the remaining nodes still run and
                // RunBusyAsync's catch is not reached by per-node errors.
                try { await action(row); }
                catch (Exception ex)
                {
                    failures++;
                    viewModel.AddLog($"群控 {row.Ip} 失败：{ex.Message}", LightMiner.Core.Mining.MinerLogSeverity.Error);
                }
            }
            StatusText.Text = failures == 0 ? $"已完成 {selected.Length} 台矿机操作。" : $"完成，{failures} 台失败。";
        });
    }

    private async Task RunBusyAsync(string status, Func<Task> action)
    {
        // Disabling the whole window blocks other buttons from starting a second operation while
        // this one awaits; finally re-enables it even on failure.
        IsEnabled = false;
        StatusText.Text = status;
        try { await action(); }
        catch (Exception ex)
        {
            StatusText.Text = $"操作失败：{ex.Message}";
            viewModel.AddLog(StatusText.Text, LightMiner.Core.Mining.MinerLogSeverity.Error);
        }
        finally { IsEnabled = true; }
    }

    private void Upsert(ControlNode node)
    {
        // IPs match case-insensitively, which matters for IPv6 text with hex letters.
        var existing = rows.FirstOrDefault(row => row.Ip.Equals(node.Ip, StringComparison.OrdinalIgnoreCase));
        if (existing is null) rows.Add(NodeRow.From(node));
        else existing.Update(node);
    }

    /// <summary>
    /// Replaces whitespace runs with "-", replaces each run of characters outside letters, digits,
    /// "_", "." and "-" with "-", collapses repeated hyphens, then trims "-", "." and "_" from both
    /// ends. Example: " my rig!! " becomes "my-rig". Input with no allowed characters, such as
    /// "!!!", yields an empty string.
    /// </summary>
    private static string SanitizeWorkerPart(string value)
        => System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"\s+", "-"),
                @"[^A-Za-z0-9_.-]+", "-"), @"-{2,}", "-").Trim('-', '.', '_');

    /// <summary>
    /// Ip is fixed at creation through init; every other property has a private setter that raises
    /// change notification through SetProperty, so the grid repaints when Update runs.
    /// </summary>
    private sealed class NodeRow : ObservableObject
    {
        private string hostname = string.Empty;
        private string version = string.Empty;
        private string statusText = string.Empty;
        private string kernel = string.Empty;
        /// <summary>
        /// "--" is shown until a node reports a value.
        /// </summary>
        private string hashrate = "--";
        private string power = "--";
        private int accepted;

        public string Ip { get; init; } = string.Empty;
        public string Hostname { get => hostname; private set => SetProperty(ref hostname, value); }
        public string Version { get => version; private set => SetProperty(ref version, value); }
        public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
        public string Kernel { get => kernel; private set => SetProperty(ref kernel, value); }
        public string Hashrate { get => hashrate; private set => SetProperty(ref hashrate, value); }
        public string Power { get => power; private set => SetProperty(ref power, value); }
        public int Accepted { get => accepted; private set => SetProperty(ref accepted, value); }

        public static NodeRow From(ControlNode node)
        {
            var row = new NodeRow { Ip = node.Ip };
            row.Update(node);
            return row;
        }

        public void Update(ControlNode node)
        {
            Hostname = node.Hostname;
            Version = node.Version;
            // Falls back to the raw Status when StatusText is blank.
            StatusText = string.IsNullOrWhiteSpace(node.StatusText) ? node.Status : node.StatusText;
            Kernel = node.Kernel;
            Hashrate = node.Hashrate;
            // Zero or negative power shows "--"; otherwise at most two decimals, e.g. 123.456
            // gives "123.46 W" and 120 gives "120 W".
            Power = node.PowerWatts > 0 ? $"{node.PowerWatts:0.##} W" : "--";
            Accepted = node.Accepted;
        }
    }
}
