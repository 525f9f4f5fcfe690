/*
 * Backs the main window. It holds the chosen coin, pool, wallet and kernel, starts and stops the
 * kernel process through KernelProcessRunner, and keeps a bounded log. Views open dialogs in
 * answer to events such as KernelSetupRequested or OpenSettingsRequested, raised by its commands.
 * StartAsync runs once the window is shown: it may ask for kernel setup, schedules auto-start,
 * polls announcements every 30 minutes and checks for updates. Choices reach disk through
 * PersistSettings and SaveWallets, both of which write nothing once ClearPersonalDataAsync has
 * run; DisposeAsync stops mining and saves the last choices.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using LightMiner.Core.Downloads;
using LightMiner.Core.Infrastructure;
using LightMiner.Core.Mining;
using LightMiner.Core.Models;
using LightMiner.Core.Monitoring;

namespace LightMiner.App.ViewModels;

public sealed class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    // MainWindow's scroll code counts on the oldest lines being trimmed past this limit.
    private const int LogRetention = 1000;
    private static readonly TimeSpan announcementInterval = TimeSpan.FromMinutes(30);
    private readonly SettingsStore store;
    /// <summary>
    /// Captured at construction, so the view model must be built on the UI thread. AddLog and the
    /// runner's Exited handler marshal back through it.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Loaded once per view model; the coin list and each kernel's argument template come from
    /// here.
    /// </summary>
    private readonly MiningDefinitions definitions = MiningDefinitions.Load();
    private readonly KernelProcessRunner runner = new();
    /// <summary>
    /// Owned here, shared with the update service, and disposed in DisposeAsync.
    /// </summary>
    private readonly HttpClient httpClient = new();
    private readonly UpdateService updateService;
    private readonly DispatcherTimer announcementTimer = new() { Interval = announcementInterval };
    /// <summary>
    /// Cancelled by clearing data or disposing; it ends the auto-start delay and any announcement
    /// or update request in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private IReadOnlyList<InstalledKernelPackage> kernelPackages = [];
    private InstalledKernelPackage? selectedKernel;
    private CoinDefinition? selectedCoin;
    private string pool;
    private string wallet;
    private bool isMining;
    /// <summary>
    /// Set just before a requested stop and reset before each start, so the Exited handler can tell
    /// a user stop from the kernel quitting on its own.
    /// </summary>
    private bool stopRequested;
    // After the personal data is cleared nothing may be written again, DisposeAsync included.
    private bool cleared;
    /// <summary>
    /// The last announcement shown; the same text on a later poll raises no popup.
    /// </summary>
    private string? lastAnnouncement;

    public MainWindowViewModel(AppPaths paths, SettingsStore store, AppSettings settings)
    {
        Paths = paths;
        this.store = store;
        Settings = settings;
        updateService = new UpdateService(httpClient);
        wallet = settings.CurrentWallet;
        // The saved coin by exact name, else the first defined coin, else null when no coins are
        // defined.
        selectedCoin = definitions.Coins.FirstOrDefault(coin => coin.Name == settings.Coin) ?? definitions.Coins.FirstOrDefault();
        // A blank saved pool falls back to the coin's first pool, or to empty when there is no
        // coin or pool.
        pool = string.IsNullOrWhiteSpace(settings.Pool) ? selectedCoin?.Pools.FirstOrDefault() ?? string.Empty : settings.Pool;
        RefreshKernels();
        // RefreshKernels already picked the first package; the saved kernel directory replaces it
        // only if it is still installed.
        selectedKernel = KernelPackages.FirstOrDefault(package => package.DirectoryName == settings.KernelPackage) ?? selectedKernel;
        // NVML trouble does not stop startup: the list comes back empty and the reason is logged
        // as a warning.
        GpuModels = NvmlGpuControl.ListGpus(out var problem);
        if (problem is not null) AddLog(problem, MinerLogSeverity.Warning);

        runner.LineReceived += (line, severity) => AddLog(line, severity);
        // StopMiningAsync sets stopRequested before stopping, so only an exit nobody asked for is
        // logged as an error.
        runner.Exited += code => dispatcher.BeginInvoke(() =>
        {
            IsMining = false;
            if (!stopRequested) AddLog($"内核已自行退出（代码 {code}）。", MinerLogSeverity.Error);
        });
        StartMiningCommand = new AsyncRelayCommand(StartMiningAsync);
        StopMiningCommand = new AsyncRelayCommand(StopMiningAsync);
        OpenSettingsCommand = new RelayCommand(() => OpenSettingsRequested?.Invoke(this, EventArgs.Empty));
        OpenWalletManagerCommand = new RelayCommand(() => OpenWalletManagerRequested?.Invoke(this, EventArgs.Empty));
        OpenKernelManagerCommand = new RelayCommand(() => OpenKernelManagerRequested?.Invoke(this, EventArgs.Empty));
        OpenGpuTuningCommand = new RelayCommand(() => OpenGpuTuningRequested?.Invoke(this, EventArgs.Empty));
        OpenControlCenterCommand = new RelayCommand(() => OpenControlCenterRequested?.Invoke(this, EventArgs.Empty));
        // ReadAnnouncementAsync catches its own failures, so this async void handler never throws
        // on a tick.
        announcementTimer.Tick += async (_, _) => await ReadAnnouncementAsync();
    }

    public event EventHandler? LogAdded;
    public event EventHandler? KernelSetupRequested;
    public event EventHandler? OpenSettingsRequested;
    public event EventHandler? OpenWalletManagerRequested;
    public event EventHandler? OpenKernelManagerRequested;
    public event EventHandler? OpenGpuTuningRequested;
    public event EventHandler? OpenControlCenterRequested;
    public event EventHandler? UpdateInstallerStarted;
    public event EventHandler<string>? AnnouncementPopupRequested;

    public AppPaths Paths { get; }
    public AppSettings Settings { get; }
    public ObservableCollection<MinerLogEntry> Logs { get; } = [];
    public IReadOnlyList<GpuInfo> GpuModels { get; private set; }
    public IAsyncRelayCommand StartMiningCommand { get; }
    public IAsyncRelayCommand StopMiningCommand { get; }
    public IRelayCommand OpenSettingsCommand { get; }
    public IRelayCommand OpenWalletManagerCommand { get; }
    public IRelayCommand OpenKernelManagerCommand { get; }
    public IRelayCommand OpenGpuTuningCommand { get; }
    public IRelayCommand OpenControlCenterCommand { get; }
    public bool HideHotkeyEnabled => Settings.HideHotkey;
    // Mining goes on in the tray; an idle window minimizes as usual.
    public bool HideToTrayOnMinimize => IsMining;
    /// <summary>
    /// A fresh copy on each read; SaveWallets raises the change so bindings read it again.
    /// </summary>
    public IReadOnlyList<string> WalletAddresses => [.. Settings.Wallets.Select(record => record.Address)];
    public IReadOnlyList<CoinDefinition> Coins => definitions.Coins;
    /// <summary>
    /// Empty while no coin is selected; the SelectedCoin setter raises this change.
    /// </summary>
    public IReadOnlyList<string> Pools => SelectedCoin?.Pools ?? [];

    public bool IsMining
    {
        get => isMining;
        private set => SetProperty(ref isMining, value);
    }

    public string Wallet
    {
        get => wallet;
        set => SetProperty(ref wallet, value);
    }

    public CoinDefinition? SelectedCoin
    {
        get => selectedCoin;
        set
        {
            // Setting the same coin again does nothing, so the pool is left alone.
            if (!SetProperty(ref selectedCoin, value)) return;
            OnPropertyChanged(nameof(Pools));
            // A pool of the previous coin makes no sense for the new one.
            if (value is not null && !value.Pools.Contains(Pool)) Pool = value.Pools.FirstOrDefault() ?? string.Empty;
        }
    }

    public string Pool
    {
        get => pool;
        set => SetProperty(ref pool, value);
    }

    public IReadOnlyList<InstalledKernelPackage> KernelPackages
    {
        get => kernelPackages;
        private set => SetProperty(ref kernelPackages, value);
    }

    public InstalledKernelPackage? SelectedKernel
    {
        get => selectedKernel;
        set => SetProperty(ref selectedKernel, value);
    }

    public void AddLog(string message, MinerLogSeverity severity = MinerLogSeverity.Info)
    {
        // The time is taken on the calling thread, so it marks when the line arrived, not when the
        // dispatcher ran.
        var entry = new MinerLogEntry(DateTime.Now, severity, message);
        // BeginInvoke lets AddLog be called from any thread, runner output included, while Logs is
        // only touched on the UI thread.
        dispatcher.BeginInvoke(() =>
        {
            // After each add, the oldest lines are removed until 1000 remain, and LogAdded fires
            // only after that trim.
            Logs.Add(entry);
            while (Logs.Count > LogRetention) Logs.RemoveAt(0);
            LogAdded?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Scans the installed kernels again and keeps the chosen one where it still exists.
    /// </summary>
    public void RefreshKernels()
    {
        var previous = SelectedKernel;
        KernelPackages = InstalledKernelService.Scan(Paths.MinerDirectory);
        // A kernel that vanished falls back to the first package, or to null when none is
        // installed.
        SelectedKernel = KernelPackages.FirstOrDefault(package => package.DirectoryName == previous?.DirectoryName) ?? KernelPackages.FirstOrDefault();
    }

    public void SaveWallets(IReadOnlyList<WalletRecord> wallets, string current)
    {
        // After clearing, wallets are neither written nor applied to the view.
        if (cleared) return;
        // This throws InvalidOperationException when encryption fails and plain text is not
        // allowed. Wallet and WalletAddresses are then left unchanged for the caller to handle.
        store.SaveWallets(Settings, wallets, current);
        Wallet = current;
        OnPropertyChanged(nameof(WalletAddresses));
    }

    public void PersistSettings()
    {
        if (cleared) return;
        // The current selection is copied into Settings first, so the saved file matches the
        // window at save time.
        Settings.Coin = SelectedCoin?.Name ?? string.Empty;
        Settings.Pool = Pool;
        Settings.KernelPackage = SelectedKernel?.DirectoryName ?? string.Empty;
        store.Save(Settings);
        // Only a wallet that differs from the saved current one touches the wallet file.
        if (Wallet == Settings.CurrentWallet) return;
        // A wallet typed into the main window is the current one from now on.
        try { store.SaveWallets(Settings, Settings.Wallets, Wallet); }
        catch (InvalidOperationException exception) { AddLog(exception.Message, MinerLogSeverity.Warning); }
    }

    public async Task ApplyGpuTuningBatchAsync(IReadOnlyList<GpuTuningChange> changes)
    {
        // NVML calls run on the thread pool. The GPU list is read again even when a change fails,
        // so the shown limits match the cards.
        try { await Task.Run(() => NvmlGpuControl.ApplyBatch(changes, Settings)); }
        finally { GpuModels = NvmlGpuControl.ListGpus(out _); }
    }

    public Task ExportDiagnosticsAsync(string path)
    {
        // Logs and GPU names are copied on the calling thread, so the background write never
        // touches the observable collection.
        var lines = Logs.Select(entry => entry.DisplayText).ToList();
        var gpuNames = GpuModels.Select(gpu => gpu.Name).ToList();
        return Task.Run(() => DiagnosticsExport.Write(path, Paths, Settings, lines, gpuNames, ProgramVersion.ToString()));
    }

    public async Task ClearPersonalDataAsync()
    {
        // Mining stops first so no kernel is left running. Pending work and the timer are stopped
        // before the files are deleted.
        await StopMiningAsync();
        cleared = true;
        lifetime.Cancel();
        announcementTimer.Stop();
        // Because cleared is already set, a later DisposeAsync or PersistSettings writes nothing
        // back.
        await Task.Run(store.ClearPersonalData);
    }

    /// <summary>
    /// The start work, once the main window shows.
    /// </summary>
    public async Task StartAsync()
    {
        // Raised before any await, so the setup dialog appears right after the main window.
        if (KernelPackages.Count == 0) KernelSetupRequested?.Invoke(this, EventArgs.Empty);
        // The auto-start delay begins now and runs alongside the announcement and update checks;
        // it is awaited last.
        var autoStart = AutoStartAsync();
        announcementTimer.Start();
        await ReadAnnouncementAsync();
        await CheckForUpdateAsync();
        await autoStart;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the auto-start delay and network calls before mining stops and the
        // final settings are saved.
        lifetime.Cancel();
        announcementTimer.Stop();
        await StopMiningAsync();
        // Does nothing after ClearPersonalDataAsync.
        PersistSettings();
        httpClient.Dispose();
    }

    /// <summary>
    /// Falls back to 1.0 where the entry assembly or its version is unavailable.
    /// </summary>
    private static Version ProgramVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0);

    private async Task StartMiningAsync()
    {
        // Blocks a second start while running and any start after the data was cleared.
        if (IsMining || cleared) return;
        // Rescans so a kernel installed or removed since the last scan is seen.
        RefreshKernels();
        if (KernelPackages.Count == 0)
        {
            KernelSetupRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (string.IsNullOrWhiteSpace(Wallet) || string.IsNullOrWhiteSpace(Pool) || SelectedCoin is null || SelectedKernel is null)
        {
            AddLog("请先填写钱包地址和矿池，并选择币种和内核。", MinerLogSeverity.Error);
            return;
        }
        try
        {
            var package = SelectedKernel;
            // From here on, any exception is logged rather than thrown, and IsMining is set only
            // once runner.Start has returned.
            var kernel = definitions.KernelFor(package);
            // ApplySavedTuningAsync logs its own failures, so tuning trouble never blocks the
            // start.
            if (Settings.ClockApplyOnStart) await ApplySavedTuningAsync();
            stopRequested = false;
            // {worker} is this machine's name, so the pool tells the rigs apart.
            runner.Start(package, kernel, kernel.FillArguments(SelectedCoin.Algorithm, Pool.Trim(), Wallet.Trim(), Environment.MachineName));
            IsMining = true;
            AddLog($"开始挖矿：{package.DirectoryName} · {SelectedCoin.Name} · {Pool.Trim()}");
            PersistSettings();
        }
        catch (Exception exception)
        {
            AddLog("启动挖矿失败：" + exception.Message, MinerLogSeverity.Error);
        }
    }

    private async Task StopMiningAsync()
    {
        // With no kernel running there is nothing to stop and nothing is logged.
        if (!runner.IsRunning) return;
        stopRequested = true;
        await runner.StopAsync();
        // Also set here because the Exited handler only runs later, through the dispatcher.
        IsMining = false;
        AddLog("已停止挖矿。");
    }

    private async Task ApplySavedTuningAsync()
    {
        // Builds one change per detected GPU. A missing fan or power entry becomes null, and a
        // missing clock offset becomes 0. Applying it therefore leaves the fans alone and restores
        // the default power limit.
        var changes = GpuModels.Select(gpu => new GpuTuningChange(gpu,
            GpuSettingsKey.TryGetValue(Settings.FanSettings, gpu, out var fan) ? fan : null,
            GpuSettingsKey.TryGetValue(Settings.PowerLimits, gpu, out var power) ? power : null,
            GpuSettingsKey.TryGetValue(Settings.ClockOffsets, gpu, out var offset) ? offset.Core : 0)).ToList();
        // A failure is logged and mining goes on with the card's current state.
        try { await ApplyGpuTuningBatchAsync(changes); }
        catch (Exception exception) { AddLog("应用超频设置失败：" + exception.Message, MinerLogSeverity.Warning); }
    }

    private async Task AutoStartAsync()
    {
        if (!Settings.AutoStart) return;
        // The delay ends early when lifetime is cancelled, and then mining never starts.
        try { await Task.Delay(TimeSpan.FromSeconds(Settings.AutoStartDelaySeconds), lifetime.Token); }
        catch (OperationCanceledException) { return; }
        // StartMiningAsync checks IsMining and cleared itself, so a manual start during the delay
        // is not repeated.
        await StartMiningAsync();
    }

    private async Task ReadAnnouncementAsync()
    {
        try
        {
            // The lifetime token cancels the request on clearing or disposal, and that
            // cancellation is swallowed without a log.
            var content = await updateService.ReadAnnouncementAsync(lifetime.Token);
            // No text, or the same text as last time, raises no popup.
            if (content is null || content == lastAnnouncement) return;
            lastAnnouncement = content;
            AnnouncementPopupRequested?.Invoke(this, content);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            AddLog("读取公告失败：" + exception.Message, MinerLogSeverity.Warning);
        }
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            var update = await updateService.CheckAsync(ProgramVersion, lifetime.Token);
            // The dialog is modal; any answer other than Yes ends the check.
            if (update is null || GlassDialog.Show($"发现新版本 {update.Version}，是否下载并安装？", "轻放矿工",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            var progressWindow = new UpdateProgressWindow("程序更新", $"正在下载 {update.Version}…");
            // Shown before the download starts; Finish runs in a finally whether the download
            // succeeds, fails or is cancelled.
            progressWindow.ShowForCurrentApplication();
            string installer;
            try
            {
                installer = await updateService.DownloadInstallerAsync(update, Paths.DataDirectory,
                    new Progress<double>(value => progressWindow.Report(value, $"正在下载 {update.Version}…")), lifetime.Token);
            }
            finally { progressWindow.Finish(); }
            // UpdateInstallerStarted is raised only after the installer process has been started.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            UpdateInstallerStarted?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            AddLog("程序更新失败：" + exception.Message, MinerLogSeverity.Warning);
        }
    }
}
