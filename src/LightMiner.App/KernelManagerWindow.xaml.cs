/*
 * Shows miner kernels by merging an online catalog with the versions found in the miner directory,
 * and lets the user install, import, download from a link or delete them. Each operation starts
 * with SetBusy and ResetOperationCancellation, so the shared CancellationTokenSource belongs to
 * the latest operation. Closing the window or the main view model starting to mine cancels that
 * operation. After any change on disk, the main view model is refreshed and RebuildEntries rescans
 * the directory and reapplies the search and filter. The isClosed flag stops late results from
 * touching controls of a closed window.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LightMiner.App.ViewModels;
using LightMiner.Core.Downloads;
using LightMiner.Core.Infrastructure;
using LightMiner.Core.Mining;
using Microsoft.Win32;

namespace LightMiner.App;

public partial class KernelManagerWindow : GlassWindow, INotifyPropertyChanged
{
    private readonly MainWindowViewModel viewModel;
    /// <summary>
    /// Created here and disposed in the Closed handler.
    /// </summary>
    private readonly MinerCatalogService catalogService = new(null);
    private readonly bool setup;
    /// <summary>
    /// Last successful catalog. It is kept when a later fetch fails, so rows still reflect the
    /// previous list.
    /// </summary>
    private IReadOnlyList<MinerCatalogItem> catalogItems = Array.Empty<MinerCatalogItem>();
    private IReadOnlyList<KernelManagerEntry> entries = Array.Empty<KernelManagerEntry>();
    /// <summary>
    /// Source of the current operation, replaced by ResetOperationCancellation. Progress callbacks
    /// compare against it to drop reports from an older operation.
    /// </summary>
    private CancellationTokenSource? operationCancellation;
    private bool isBusy;
    private bool isClosed;
    /// <summary>
    /// catalogChecked becomes true after the first successful fetch. catalogFresh is cleared when a
    /// later fetch fails, which makes the summary show the last-checked prefix.
    /// </summary>
    private bool catalogChecked;
    private bool catalogFresh;
    /// <summary>
    /// Gates install, import, manual download and delete. Refresh needs only !isBusy, so the
    /// catalog can still be checked while mining.
    /// </summary>
    public bool CanManage => !isBusy && !viewModel.IsMining;
    public event PropertyChangedEventHandler? PropertyChanged;

    public KernelManagerWindow(MainWindowViewModel viewModel, bool setup = false)
    {
        this.viewModel = viewModel;
        this.setup = setup;
        InitializeComponent();
        GuideText.Text = setup
            ? "先安装一个内核，再返回主界面填写钱包和矿池。安装不会自动挖矿。"
            : "可更新的内核排在最前；展开“本地版本”可查看或删除旧版本。";
        // Local kernels are listed right away from a disk scan; the online check runs only once
        // the window has loaded.
        RebuildEntries();
        UpdateControls();
        Loaded += async (_, _) => await LoadCatalogAsync();
        viewModel.PropertyChanged += OnViewModelChanged;
        // Cancels any pending operation; the Closed handler then sets isClosed so awaiting
        // handlers skip UI updates.
        Closing += (_, _) => operationCancellation?.Cancel();
        // Unsubscribing keeps the view model from calling into this window after it closes.
        Closed += (_, _) => { isClosed = true; viewModel.PropertyChanged -= OnViewModelChanged; operationCancellation?.Dispose(); catalogService.Dispose(); };
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsMining))
        {
            // Starting to mine cancels whatever operation is running, including a catalog check.
            if (viewModel.IsMining) operationCancellation?.Cancel();
            UpdateControls();
        }
    }

    private void RebuildEntries()
    {
        // Rows combine the catalog items with the packages scanned from disk.
        entries = KernelManagerEntry.Build(catalogItems, InstalledKernelService.Scan(viewModel.Paths.MinerDirectory));
        var updates = entries.Count(row => row.HasUpdate);
        var installed = entries.Count(row => row.IsInstalled);
        // For example, a fresh check with 2 updates, 3 installed and 10 entries gives "2 项可更新 · 3
        // 种已安装 · 10 种内核".
        SummaryText.Text = catalogChecked
            ? $"{(catalogFresh ? string.Empty : "上次检查：")}{updates} 项可更新   ·   {installed} 种已安装   ·   {entries.Count} 种内核"
            : $"在线版本待检查   ·   {installed} 种已安装";
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Search and filter events can fire while InitializeComponent is still building the tree,
        // before these named controls are assigned.
        if (KernelList is null || FilterBox is null || SearchBox is null) return;
        var search = SearchBox.Text.Trim();
        // Filter index 0 shows all rows, 1 rows with updates, 2 installed and 3 not installed. An
        // empty search matches every row, because Contains("") is true.
        var visible = entries.Where(row => (row.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || row.Profile.Contains(search, StringComparison.OrdinalIgnoreCase)) && FilterBox.SelectedIndex switch
        {
            1 => row.HasUpdate,
            2 => row.IsInstalled,
            3 => !row.IsInstalled,
            _ => true
        }).ToArray();
        KernelList.ItemsSource = visible;
        EmptyPanel.Visibility = visible.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Separates "nothing to list at all" from "nothing matches the current search or filter".
        EmptyTitle.Text = entries.Count == 0 ? "还没有可显示的内核" : "没有匹配的内核";
        EmptyDescription.Text = entries.Count == 0 ? "检查在线清单，或点击右上角“导入 ZIP”安装本地内核。" : "试试其他名称，或切换为“全部内核”。";
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();
    private void OnCancelDownload(object sender, RoutedEventArgs e) => operationCancellation?.Cancel();
    private void OnLater(object sender, RoutedEventArgs e) => Close();
    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadCatalogAsync();

    private async Task LoadCatalogAsync()
    {
        // Checks isBusy rather than CanManage, so a refresh is allowed during mining.
        if (isBusy) return;
        // Rescans the disk first, so the list stays current even if the fetch fails.
        RebuildEntries();
        SetBusy(true, "正在检查在线版本…");
        var cancellation = ResetOperationCancellation();
        try
        {
            var result = await catalogService.FetchWithWarningsAsync(null, cancellation.Token);
            // After closing, the method returns and the finally block also skips SetBusy.
            if (isClosed) return;
            catalogItems = result.Items;
            catalogChecked = catalogFresh = true;
            RebuildEntries();
            StatusText.Text = result.Warnings.Count == 0 ? "检查完成。更新不会删除旧版本，也不会自动开始挖矿。" : $"检查完成，已跳过 {result.Warnings.Count} 条无效记录。";
            // Skipped catalog records are counted in the status text and logged one by one.
            foreach (var warning in result.Warnings) viewModel.AddLog(warning, MinerLogSeverity.Warning);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check leaves catalogItems and catalogFresh as they were.
            if (!isClosed) StatusText.Text = "检查已取消，本地内核仍可使用。";
        }
        catch (Exception exception)
        {
            if (!isClosed)
            {
                catalogFresh = false;
                RebuildEntries();
                StatusText.Text = "在线检查失败；保留本地内核和上次清单。可重试或导入 ZIP。";
            }
            // The failure is logged even after the window has closed.
            viewModel.AddLog("内核清单检查失败：" + exception.Message, MinerLogSeverity.Warning);
        }
        finally { if (!isClosed) SetBusy(false, StatusText.Text); }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Proceeds only when the sender is a button whose Tag is an installable entry with a
        // non-null online version.
        if (!CanManage || sender is not Button { Tag: KernelManagerEntry { CanInstall: true, Online: { } version } row }) return;
        SetBusy(true, $"正在下载 {row.Name} {row.OnlineVersion}…");
        var cancellation = ResetOperationCancellation();
        var progress = new Progress<double>(value =>
        {
            // Progress posts back to the UI thread. Reports that arrive after the operation ended,
            // or after another operation replaced the source, are ignored.
            if (isClosed || !isBusy || operationCancellation != cancellation) return;
            OperationProgress.IsIndeterminate = false;
            OperationProgress.Value = Math.Clamp(value, 0, 100);
            StatusText.Text = $"正在安装 {row.Name} {row.OnlineVersion} · {value:0}%";
        });
        try
        {
            await catalogService.DownloadAndInstallAsync(version, viewModel.Paths.MinerDirectory, progress, cancellation.Token);
            // The main view model is refreshed and the install logged even if the window closed
            // during the download.
            viewModel.RefreshKernels(); if (!isClosed) { RebuildEntries(); StatusText.Text = row.Name + " " + row.OnlineVersion + " 已安装，旧版本已保留。"; } viewModel.AddLog("内核安装完成：" + row.Name + " " + row.OnlineVersion);
        }
        catch (OperationCanceledException) { if (!isClosed) StatusText.Text = "安装已取消，原有内核未受影响。"; }
        catch (Exception exception) { if (!isClosed) StatusText.Text = "安装失败：" + exception.Message + "；" + FailureAdvice.For(exception); }
        finally { if (!isClosed) SetBusy(false, StatusText.Text); }
    }

    private async void OnImport(object sender, RoutedEventArgs e)
    {
        if (!CanManage) return;
        var dialog = new OpenFileDialog { Filter = "内核 ZIP|*.zip", Title = "导入带版本号的内核 ZIP" };
        // CanManage is checked again because mining may have started while the modal dialog was
        // open.
        if (dialog.ShowDialog(this) != true || !CanManage) return;
        SetBusy(true, "正在验证并导入 ZIP…");
        var cancellation = ResetOperationCancellation();
        var token = cancellation.Token;
        try
        {
            // Runs on a worker thread to keep the UI responsive. It captures this operation's
            // token rather than reading the shared field later.
            await Task.Run(() => MinerCatalogService.ImportArchive(dialog.FileName, viewModel.Paths.MinerDirectory, token));
            viewModel.RefreshKernels(); if (!isClosed) { RebuildEntries(); StatusText.Text = "导入完成。返回主界面选择内核后手动开始挖矿。"; }
        }
        catch (OperationCanceledException) { if (!isClosed) StatusText.Text = "导入已取消。"; }
        catch (Exception exception) { if (!isClosed) StatusText.Text = "导入失败：" + exception.Message + "；" + FailureAdvice.For(exception); }
        finally { if (!isClosed) SetBusy(false, StatusText.Text); }
    }

    private async void OnManualDownload(object sender, RoutedEventArgs e) => await DownloadManualAsync();

    private async Task DownloadManualAsync()
    {
        if (!CanManage) return;
        var raw = ManualDownloadUrlBox.Text.Trim();
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
        {
            StatusText.Text = "请输入 HTTPS ZIP 下载直链，不要填写发布页面、账号密码或 # 片段。";
            ManualDownloadUrlBox.Focus();
            return;
        }
        SetBusy(true, "正在手动下载内核…");
        var cancellation = ResetOperationCancellation();
        var progress = new Progress<double>(value =>
        {
            if (isClosed || !isBusy || operationCancellation != cancellation) return;
            // At 100% the download has finished and installation reports no progress, so the bar
            // switches to indeterminate.
            OperationProgress.IsIndeterminate = value >= 100;
            OperationProgress.Value = Math.Clamp(value, 0, 100);
            StatusText.Text = value >= 100 ? "下载完成，正在识别并安装内核…" : $"正在手动下载内核 · {value:0}%";
        });
        try
        {
            var executable = await catalogService.DownloadAndImportAsync(uri, viewModel.Paths.MinerDirectory, progress, cancellation.Token);
            // As in OnInstall, the main view model is refreshed and the log written even if this
            // window has closed.
            viewModel.RefreshKernels(); if (!isClosed) RebuildEntries();
            // The name of the executable's parent folder labels the installed version. For
            // example, ".../miners/foo-1.2/foo.exe" gives "foo-1.2".
            var directory = Path.GetFileName(Path.GetDirectoryName(executable)!);
            if (!isClosed) StatusText.Text = directory + " 已安装到本机。请返回主界面选择该版本进行测试；未修改在线清单。";
            // Logged at warning level because no publisher checksum was available for a manual
            // download.
            viewModel.AddLog("手动下载内核安装完成：" + directory + "；未提供发布方校验码，请自行确认来源。", MinerLogSeverity.Warning);
        }
        catch (OperationCanceledException) { if (!isClosed) StatusText.Text = "手动下载已取消或超时，原有内核未受影响。"; }
        catch (Exception exception) { if (!isClosed) StatusText.Text = exception is HttpRequestException ? "下载失败，请检查链接是否有效、网络是否可达，或尝试官方 ZIP 直链。" : "手动安装失败：" + exception.Message; }
        finally { if (!isClosed) SetBusy(false, StatusText.Text); }
    }

    /// <summary>
    /// Deletion runs synchronously on the UI thread with no cancellation source, so the cancel
    /// button has no effect here.
    /// </summary>
    private void OnRemoveInstalled(object sender, RoutedEventArgs e)
    {
        if (!CanManage || sender is not Button { Tag: InstalledKernelPackage package }) return;
        var result = GlassDialog.Show($"删除“{package.DirectoryName}”？\n\n仅删除此版本目录及其中的文件，其他版本不受影响。", "删除内核版本", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Checked again after the confirmation dialog, since mining or another operation may have
        // started meanwhile.
        if (result != MessageBoxResult.Yes || !CanManage) return;
        SetBusy(true, "正在删除 " + package.DirectoryName + "…");
        try
        {
            InstalledKernelService.Remove(package, viewModel.Paths.MinerDirectory);
            viewModel.RefreshKernels(); RebuildEntries();
            StatusText.Text = "已删除 " + package.DirectoryName + "。";
            // The log entry reuses the status message just set.
            viewModel.AddLog(StatusText.Text);
        }
        catch (Exception exception) { StatusText.Text = "删除失败：" + exception.Message; }
        finally { SetBusy(false, StatusText.Text); }
    }

    /// <summary>
    /// Entering busy shows an indeterminate bar at 0 and the cancel button. Leaving busy hides both
    /// and re-enables the controls.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        isBusy = busy;
        StatusText.Text = status;
        OperationProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        OperationProgress.IsIndeterminate = busy;
        OperationProgress.Value = 0;
        CancelDownloadButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateControls();
    }

    private void UpdateControls()
    {
        RefreshButton.IsEnabled = !isBusy;
        ImportButton.IsEnabled = CanManage;
        ManualDownloadButton.IsEnabled = CanManage;
        ManualDownloadUrlBox.IsEnabled = CanManage;
        // Raised so XAML bindings on CanManage, such as the per-row buttons, are evaluated again.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanManage)));
        // While mining, the guide text says management is paused; otherwise it goes back to the
        // text chosen by setup.
        if (viewModel.IsMining) GuideText.Text = "正在挖矿：可以查看版本；停止挖矿后可安装、更新或删除。";
        else GuideText.Text = setup ? "先安装一个内核，再返回主界面填写钱包和矿池。安装不会自动挖矿。" : "可更新的内核排在最前；展开“本地版本”可查看或删除旧版本。";
    }

    private CancellationTokenSource ResetOperationCancellation()
    {
        // The previous source is disposed before it is replaced, so stale progress callbacks see a
        // different reference and stop.
        operationCancellation?.Dispose();
        operationCancellation = new CancellationTokenSource();
        return operationCancellation;
    }
}
