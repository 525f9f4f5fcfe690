/*
 * Edits the wallet list in a grid of rows built from the view model's saved wallets, marking as
 * current the row that matches the view model's wallet, ignoring case. Adding and deleting change
 * only the local rows. TrySaveAndClose commits pending grid edits, trims and validates every row,
 * rejects duplicate addresses, then hands the list and the current address to the view model and
 * closes with DialogResult true. Choosing a current wallet saves at once through that same path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LightMiner.App.ViewModels;
using LightMiner.Core.Models;

namespace LightMiner.App;

public partial class WalletManagerWindow : GlassWindow
{
    private readonly ObservableCollection<WalletRow> wallets = [];
    private readonly MainWindowViewModel viewModel;

    public WalletManagerWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        foreach (var wallet in viewModel.Settings.Wallets)
        {
            wallets.Add(new WalletRow
            {
                Address = wallet.Address,
                Note = wallet.Note,
                IsCurrent = wallet.Address.Equals(viewModel.Wallet, StringComparison.OrdinalIgnoreCase)
            });
        }
        // A current wallet missing from the saved list still gets its own current row with an
        // empty note, so a save keeps it.
        if (!string.IsNullOrWhiteSpace(viewModel.Wallet) && !wallets.Any(row => row.Address.Equals(viewModel.Wallet, StringComparison.OrdinalIgnoreCase)))
        {
            wallets.Add(new WalletRow { Address = viewModel.Wallet, IsCurrent = true });
        }
        WalletGrid.ItemsSource = wallets;
        WalletGrid.SelectedItem = wallets.FirstOrDefault(row => row.IsCurrent) ?? wallets.FirstOrDefault();
        UpdateStatus();
    }

    private void OnAddWallet(object sender, RoutedEventArgs e)
    {
        CommitGridEdits();
        var row = new WalletRow();
        wallets.Add(row);
        WalletGrid.SelectedItem = row;
        WalletGrid.ScrollIntoView(row);
        // Deferred to Background priority so the grid has created the new row before the cell in
        // column index 1 is made current and put into edit mode.
        Dispatcher.BeginInvoke(() =>
        {
            WalletGrid.CurrentCell = new DataGridCellInfo(row, WalletGrid.Columns[1]);
            WalletGrid.BeginEdit();
        }, System.Windows.Threading.DispatcherPriority.Background);
        UpdateStatus();
    }

    private void OnDeleteWallet(object sender, RoutedEventArgs e)
    {
        if (WalletGrid.SelectedItem is not WalletRow row) return;
        var name = string.IsNullOrWhiteSpace(row.Note) ? row.Address : row.Note;
        if (GlassDialog.Show($"确定删除钱包“{name}”吗？", "轻放矿工", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Removal is local only; nothing is stored until TrySaveAndClose succeeds.
        wallets.Remove(row);
        WalletGrid.SelectedItem = wallets.FirstOrDefault();
        UpdateStatus();
    }

    private void OnSetCurrentWallet(object sender, RoutedEventArgs e)
    {
        CommitGridEdits();
        if (WalletGrid.SelectedItem is not WalletRow row) return;
        // Leaves exactly one row flagged; Refresh makes the grid re-read CurrentLabel, because
        // WalletRow raises no change notifications.
        foreach (var wallet in wallets) wallet.IsCurrent = wallet == row;
        WalletGrid.Items.Refresh();
        UpdateStatus();
        TrySaveAndClose();
    }

    private void OnSaveAndClose(object sender, RoutedEventArgs e) => TrySaveAndClose();

    private bool TrySaveAndClose()
    {
        CommitGridEdits();
        var valid = new List<WalletRecord>();
        var addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var wallet in wallets)
        {
            // Trimmed values are written back into the rows, so they stay trimmed even when a
            // later check fails.
            wallet.Address = wallet.Address.Trim();
            wallet.Note = wallet.Note.Trim();
            if (!ValidateAddress(wallet.Address))
            {
                WalletGrid.SelectedItem = wallet;
                return false;
            }
            // The duplicate check ignores case, like the current-wallet match, so "ABC" and "abc"
            // count as the same address.
            if (!addresses.Add(wallet.Address))
            {
                GlassDialog.Show($"钱包地址重复：{wallet.Address}", "轻放矿工", icon: MessageBoxImage.Information);
                WalletGrid.SelectedItem = wallet;
                return false;
            }
            valid.Add(new WalletRecord { Address = wallet.Address, Note = wallet.Note });
        }
        // Empty string when no row is marked current.
        var current = wallets.FirstOrDefault(row => row.IsCurrent)?.Address ?? string.Empty;
        try
        {
            viewModel.SaveWallets(valid, current);
            DialogResult = true;
            return true;
        }
        catch (Exception exception)
        {
            GlassDialog.Show("保存钱包失败：" + exception.Message, "轻放矿工", icon: MessageBoxImage.Error);
            return false;
        }
    }

    private bool ValidateAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            GlassDialog.Show("钱包地址不能为空。", "轻放矿工", icon: MessageBoxImage.Information);
            return false;
        }
        if (address.Any(char.IsWhiteSpace))
        {
            GlassDialog.Show("钱包地址不能包含空格。", "轻放矿工", icon: MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    private void CommitGridEdits()
    {
        // Commits the cell first and then the row, so text still being typed reaches the WalletRow
        // before it is read.
        WalletGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        WalletGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private void UpdateStatus()
    {
        var current = wallets.FirstOrDefault(row => row.IsCurrent);
        StatusText.Text = current is null ? $"共 {wallets.Count} 个钱包；尚未指定当前钱包。" : $"共 {wallets.Count} 个钱包；当前使用：{current.DisplayName}";
    }

    private sealed class WalletRow
    {
        public string Address { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public bool IsCurrent { get; set; }
        public string CurrentLabel => IsCurrent ? "当前使用" : string.Empty;
        public string DisplayName => string.IsNullOrWhiteSpace(Note) ? Address : Note;
    }
}
