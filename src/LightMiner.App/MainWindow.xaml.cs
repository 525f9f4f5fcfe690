/*
 * Hosts the main mining window: it binds to the view model, turns the view model's request events
 * into owned dialogs, and keeps a tray icon for hiding and restoring. A 40 ms timer polls the Q+F
 * chord to hide the window, its visible owned windows and the tray icon, and restores them on the
 * next press. Every close path goes through ShutdownAndCloseAsync, which awaits the view model's
 * disposal before setting forceClose and closing for real. The log list follows new entries
 * through a debounced scroll timer. Following stops when the user scrolls up and resumes at the
 * bottom.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LightMiner.App.ViewModels;

namespace LightMiner.App;

public partial class MainWindow : GlassWindow
{
    private readonly MainWindowViewModel viewModel;
    private readonly System.Windows.Forms.NotifyIcon trayIcon;
    /// <summary>
    /// The chord is polled rather than read from key events because GetAsyncKeyState reports key
    /// state even while this window is hidden or unfocused.
    /// </summary>
    private readonly DispatcherTimer bossKeyTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);
    /// <summary>
    /// Holds the owned windows that were visible when the chord hid the main window, so
    /// RestoreFromBossKey can show them again.
    /// </summary>
    private readonly List<Window> bossOwnedWindows = [];
    private readonly DispatcherTimer logScrollTimer;
    private readonly DispatcherTimer logStatusTimer;
    /// <summary>
    /// Set only after disposal succeeds; it lets OnClosing allow the close instead of cancelling
    /// it.
    /// </summary>
    private bool forceClose;
    /// <summary>
    /// Holds the chord state from the previous poll, so holding the keys toggles once rather than
    /// every 40 ms.
    /// </summary>
    private bool bossChordHeld;
    private bool bossHidden;
    /// <summary>
    /// Holds the state from before the chord hid the window; on restore, anything but Maximized
    /// becomes Normal, so a minimized window comes back Normal.
    /// </summary>
    private WindowState bossWindowState;
    private bool autoFollowLogs = true;
    private bool logsExpanded;
    private bool shutdownInProgress;
    private AnnouncementWindow? announcementWindow;
    /// <summary>
    /// Holds the latest announcement not yet shown; a newer one replaces it before it is shown.
    /// </summary>
    private string? pendingAnnouncement;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        DataContext = viewModel;
        // Each LogAdded restarts this 150 ms timer, so a burst of log lines causes one scroll to
        // the last item once the burst pauses.
        logScrollTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        logScrollTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire only once per start.
            logScrollTimer.Stop();
            if (autoFollowLogs && LogList.Items.Count > 0)
                LogList.ScrollIntoView(LogList.Items[^1]);
        };
        viewModel.LogAdded += (_, _) =>
        {
            if (!autoFollowLogs) return;
            logScrollTimer.Stop();
            logScrollTimer.Start();
        };
        // Puts the follow hint back two seconds after ShowTemporaryLogStatus replaced it.
        logStatusTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        logStatusTimer.Tick += (_, _) =>
        {
            logStatusTimer.Stop();
            UpdateLogFollowUi();
        };
        // Each request creates a new dialog owned by this window, and ShowDialog keeps the handler
        // waiting until the dialog closes.
        viewModel.KernelSetupRequested += (_, _) => new KernelManagerWindow(viewModel, true) { Owner = this }.ShowDialog();
        viewModel.OpenSettingsRequested += (_, _) => new SettingsWindow(viewModel) { Owner = this }.ShowDialog();
        viewModel.OpenWalletManagerRequested += (_, _) => new WalletManagerWindow(viewModel) { Owner = this }.ShowDialog();
        viewModel.OpenKernelManagerRequested += (_, _) => new KernelManagerWindow(viewModel) { Owner = this }.ShowDialog();
        viewModel.OpenGpuTuningRequested += (_, _) => new GpuTuningWindow(viewModel) { Owner = this }.ShowDialog();
        viewModel.OpenControlCenterRequested += (_, _) => new ControlCenterWindow(viewModel) { Owner = this }.ShowDialog();
        viewModel.UpdateInstallerStarted += OnUpdateInstallerStarted;
        viewModel.AnnouncementPopupRequested += OnAnnouncementPopupRequested;
        // An announcement waits while the window is hidden or minimized; these events retry it
        // once the window is shown or activated.
        IsVisibleChanged += (_, _) => TryShowAnnouncement();
        Activated += (_, _) => TryShowAnnouncement();
        // Unsubscribes so the view model stops calling into a closed window.
        Closed += (_, _) => viewModel.AnnouncementPopupRequested -= OnAnnouncementPopupRequested;

        trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Assets/logo.ico"))!.Stream),
            Text = "轻放矿工",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };
        trayIcon.DoubleClick += (_, _) => ShowFromTray();
        Closing += OnClosing;
        // Minimizing hides to the tray only when the view model's setting allows it; otherwise it
        // is an ordinary minimize.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && viewModel.HideToTrayOnMinimize)
                HideToTray();
        };
        PreviewKeyDown += OnPreviewKeyDown;
        // Polling runs for the window's whole life and stops only on the forced close in
        // OnClosing.
        bossKeyTimer.Tick += (_, _) => PollBossKey();
        bossKeyTimer.Start();
    }

    private void OnAnnouncementPopupRequested(object? sender, string content)
    {
        pendingAnnouncement = content;
        TryShowAnnouncement();
    }

    /// <summary>
    /// Content is taken and cleared before showing, so each announcement is shown once; if any
    /// guard fails, it stays pending for the next retry.
    /// </summary>
    private void TryShowAnnouncement()
    {
        if (pendingAnnouncement is null || shutdownInProgress || forceClose || bossHidden || !IsVisible || WindowState == WindowState.Minimized)
            return;

        var content = pendingAnnouncement;
        pendingAnnouncement = null;
        // An open announcement window gets the new content instead of a second window being
        // stacked.
        if (announcementWindow is not null)
        {
            announcementWindow.UpdateContent(content);
            return;
        }

        announcementWindow = new AnnouncementWindow(content) { Owner = this };
        // Clearing the field on close lets the next announcement create a fresh window.
        announcementWindow.Closed += (_, _) => announcementWindow = null;
        announcementWindow.Show();
    }

    private async void OnExportDiagnostics(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "ZIP 诊断包|*.zip",
            FileName = $"QFminer-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        // Cancelling the dialog returns without exporting.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            await viewModel.ExportDiagnosticsAsync(dialog.FileName);
            GlassDialog.Show("脱敏诊断包已导出。", "轻放矿工", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            GlassDialog.Show(exception.Message, "诊断导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private System.Windows.Forms.ContextMenuStrip BuildTrayMenu()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, (_, _) => ShowFromTray());
        // Each command runs through this window's Dispatcher, so it executes on the WPF dispatcher
        // thread.
        menu.Items.Add("开始挖矿", null, (_, _) => Dispatcher.Invoke(() => viewModel.StartMiningCommand.Execute(null)));
        menu.Items.Add("停止挖矿", null, (_, _) => Dispatcher.Invoke(() => viewModel.StopMiningCommand.Execute(null)));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // Exit from the tray calls shutdown directly, so it skips the mining confirmation in
        // OnClosing.
        menu.Items.Add("退出", null, (_, _) => Dispatcher.Invoke(async () => await ShutdownAndCloseAsync()));
        return menu;
    }

    /// <summary>
    /// A close runs in two passes: the first request is cancelled and turned into an async
    /// shutdown, and that shutdown's own Close lands in the forceClose branch to release the timers
    /// and tray icon.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (forceClose)
        {
            logScrollTimer.Stop();
            logStatusTimer.Stop();
            trayIcon.Visible = false;
            trayIcon.Dispose();
            bossKeyTimer.Stop();
            return;
        }

        // Cancel has to be set before any await, because the window decides to close as soon as
        // this async void handler yields.
        e.Cancel = true;
        // Close requests that arrive during shutdown are cancelled and ignored.
        if (shutdownInProgress) return;

        // The prompt appears only while mining, and any answer other than Yes keeps the window
        // open.
        if (viewModel.IsMining && GlassDialog.Show(
                "挖矿仍在运行。退出会停止内核，确定退出吗？", "轻放矿工",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        await ShutdownAndCloseAsync();
    }

    private async void OnUpdateInstallerStarted(object? sender, EventArgs e)
    {
        await ShutdownAndCloseAsync();
    }

    /// <summary>
    /// shutdownInProgress stops re-entry from the tray Exit, a window close and the update
    /// installer.
    /// </summary>
    private async Task ShutdownAndCloseAsync()
    {
        if (shutdownInProgress) return;
        shutdownInProgress = true;
        // Disabling the window blocks input while disposal is awaited.
        IsEnabled = false;
        try
        {
            await viewModel.DisposeAsync();
            forceClose = true;
            Close();
            // Close comes first and re-enters OnClosing with forceClose set, which disposes the
            // tray icon before the application shuts down.
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            // If disposal throws, the flags reset and the window is re-enabled so the user can try
            // to exit again.
            shutdownInProgress = false;
            IsEnabled = true;
            GlassDialog.Show("程序未能安全退出：" + exception.Message, "轻放矿工",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void HideToTray()
    {
        Hide();
        // The balloon is requested for 1500 ms.
        trayIcon.ShowBalloonTip(1500, "轻放矿工", "程序已最小化到系统托盘，挖矿继续运行。",
            System.Windows.Forms.ToolTipIcon.Info);
    }

    private void ShowFromTray()
    {
        Dispatcher.Invoke(() =>
        {
            // Reuses the chord restore to show the window and its hidden owned windows again, then
            // forces Normal even if the restore chose Maximized.
            RestoreFromBossKey();
            WindowState = WindowState.Normal;
            Activate();
        });
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab inside the wallet box is handled here, and focus moves at Input priority after the
        // current key is processed; Shift picks the direction.
        if (e.Key == Key.Tab && WalletHasKeyboardFocus(e.OriginalSource))
        {
            bool moveBackward = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            e.Handled = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Input,
                new Action(() => MoveFocusOutOfWallet(moveBackward)));
        }
    }

    private void PollBossKey()
    {
        // Bit 0x8000 of GetAsyncKeyState means the key is down now, and Q and F must both be down.
        var chordPressed = (GetAsyncKeyState((int)System.Windows.Forms.Keys.Q) & 0x8000) != 0 &&
                           (GetAsyncKeyState((int)System.Windows.Forms.Keys.F) & 0x8000) != 0;
        // Acts only on the press edge. While hidden, the chord still restores even if the hotkey
        // setting was turned off, so the window cannot be left hidden.
        if (chordPressed && !bossChordHeld && !shutdownInProgress && (
                viewModel.HideHotkeyEnabled || bossHidden))
        {
            if (bossHidden)
            {
                RestoreFromBossKey();
            }
            else
            {
                bossHidden = true;
                bossWindowState = WindowState;
                bossOwnedWindows.Clear();
                // Only visible owned windows are recorded, so windows that were already hidden
                // stay hidden after a restore.
                foreach (Window child in OwnedWindows)
                {
                    if (!child.IsVisible) continue;
                    bossOwnedWindows.Add(child);
                    child.Hide();
                }
                // The tray icon and taskbar button go too, so the app shows nothing on screen
                // while hidden.
                trayIcon.Visible = false;
                ShowInTaskbar = false;
                Hide();
            }
        }
        bossChordHeld = chordPressed;
    }

    internal void RestoreFromBossKey()
    {
        // Does nothing during shutdown, so a tray click or chord cannot show a window that is
        // closing.
        if (shutdownInProgress) return;
        bossHidden = false;
        trayIcon.Visible = true;
        ShowInTaskbar = true;
        Show();
        WindowState = bossWindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        Activate();
        foreach (var child in bossOwnedWindows.ToArray())
        {
            // Skips windows that were closed while hidden, because WPF does not allow showing a
            // closed window.
            if (Application.Current.Windows.Cast<Window>().Contains(child))
                child.Show();
        }
        bossOwnedWindows.Clear();
    }

    /// <summary>
    /// Tab can come from the combo box, its template's editable text box or any element it
    /// templates, so each of these counts as wallet focus.
    /// </summary>
    private bool WalletHasKeyboardFocus(object eventSource)
    {
        var editableText = WalletComboBox.Template.FindName("PART_EditableTextBox", WalletComboBox);
        return WalletComboBox.IsKeyboardFocusWithin
            || Keyboard.FocusedElement == WalletComboBox
            || Keyboard.FocusedElement == editableText
            || eventSource == WalletComboBox
            || eventSource == editableText
            || (eventSource is FrameworkElement sourceElement
                && sourceElement.TemplatedParent == WalletComboBox);
    }

    private void MoveFocusOutOfWallet(bool moveBackward)
    {
        if (!moveBackward)
        {
            // Forward Tab goes straight to the wallet manager button.
            WalletManagerButton.Focus();
            return;
        }

        // For backward Tab, the combo box and its text box briefly stop being tab stops, so the
        // Previous traversal leaves the wallet box instead of landing inside it.
        WalletComboBox.IsDropDownOpen = false;
        var walletEditableText = WalletComboBox.Template.FindName("PART_EditableTextBox", WalletComboBox) as Control;
        bool walletWasTabStop = WalletComboBox.IsTabStop;
        bool? walletTextBoxWasTabStop = walletEditableText?.IsTabStop;
        try
        {
            WalletComboBox.IsTabStop = false;
            if (walletEditableText is not null) walletEditableText.IsTabStop = false;
            WalletComboBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
        }
        finally
        {
            // The finally block restores the original tab-stop values even if MoveFocus throws.
            WalletComboBox.IsTabStop = walletWasTabStop;
            if (walletEditableText is not null && walletTextBoxWasTabStop is { } wasTabStop)
                walletEditableText.IsTabStop = wasTabStop;
        }
    }

    private void OnMiningOptionPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A click on an enabled, closed option combo focuses it and opens its dropdown; marking
        // the click handled stops default mouse handling of the same click.
        if (sender is not ComboBox combo || !combo.IsEnabled || combo.IsDropDownOpen) return;
        combo.Focus();
        combo.IsDropDownOpen = true;
        e.Handled = true;
    }

    private void OnToggleLogs(object sender, RoutedEventArgs e)
    {
        // Expanding hides the three cards and stretches LogCard from row 0 across 7 rows;
        // collapsing puts it back in row 6 with a span of 1.
        logsExpanded = !logsExpanded;
        OverviewCard.Visibility = logsExpanded ? Visibility.Collapsed : Visibility.Visible;
        MetricsPanel.Visibility = logsExpanded ? Visibility.Collapsed : Visibility.Visible;
        GpuCard.Visibility = logsExpanded ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetRow(LogCard, logsExpanded ? 0 : 6);
        Grid.SetRowSpan(LogCard, logsExpanded ? 7 : 1);
        LogExpandGlyph.Text = logsExpanded ? "\uE73F" : "\uE740";
        ToggleLogsButton.ToolTip = logsExpanded ? "收起运行日志" : "展开运行日志";
        // The layout change moves the viewport, so following is re-applied through the same
        // debounced scroll.
        if (autoFollowLogs)
        {
            logScrollTimer.Stop();
            logScrollTimer.Start();
        }
    }

    private void OnCopyLogs(object sender, RoutedEventArgs e)
    {
        if (viewModel.Logs.Count == 0)
        {
            ShowTemporaryLogStatus("当前没有可复制的日志");
            return;
        }

        try
        {
            // Lines are joined with the platform newline. A COMException means another process
            // holds the clipboard, and it is reported in the hint instead of being thrown.
            Clipboard.SetText(string.Join(Environment.NewLine, viewModel.Logs.Select(entry => entry.DisplayText)));
            ShowTemporaryLogStatus($"已复制 {viewModel.Logs.Count} 行日志");
        }
        catch (COMException)
        {
            ShowTemporaryLogStatus("剪贴板正被占用，请稍后重试");
        }
    }

    private void OnScrollLogsToBottom(object sender, RoutedEventArgs e)
    {
        SetAutoFollowLogs(true);
        if (LogList.Items.Count > 0)
            LogList.ScrollIntoView(LogList.Items[^1]);
    }

    private void OnLogScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // A difference within 0.5 px of the end counts as the bottom. For example, extent 1000 and
        // viewport 300 give a maximum of 700, so an offset of 699.6 counts as the bottom and 699
        // does not.
        double maximum = Math.Max(0, e.ExtentHeight - e.ViewportHeight);
        bool atBottom = maximum <= 0 || e.VerticalOffset >= maximum - 0.5;

        // A change in height can only turn following on; only a pure scroll with no height change
        // can turn it off.
        if (e.ExtentHeightChange != 0)
        {
            // 底部已可见时，日志超过保留上限会同时裁剪顶部行、插入底部行；
            // 仍在底部就是清理引起的高度变化，不能把它当成用户上滚。
            if (!autoFollowLogs && atBottom) SetAutoFollowLogs(true);
            return;
        }

        SetAutoFollowLogs(atBottom);
    }

    private void SetAutoFollowLogs(bool enabled)
    {
        // Returning early when nothing changes avoids overwriting a temporary status message with
        // the follow hint.
        if (autoFollowLogs == enabled) return;
        autoFollowLogs = enabled;
        UpdateLogFollowUi();
    }

    private void UpdateLogFollowUi()
    {
        FollowLogsButton.Visibility = autoFollowLogs ? Visibility.Collapsed : Visibility.Visible;
        LogHintText.Text = autoFollowLogs
            ? "“接受”数量持续增加表示运行正常"
            : "已暂停自动滚动，可继续翻看历史记录";
    }

    private void ShowTemporaryLogStatus(string message)
    {
        // A new message restarts the two-second timer, after which UpdateLogFollowUi restores the
        // hint for the current follow state.
        LogHintText.Text = message;
        logStatusTimer.Stop();
        logStatusTimer.Start();
    }
}
