using LightMiner.Core.Infrastructure;
using LightMiner.Core.Models;

namespace LightMiner.Core.Tests;

public class SettingsStoreTests
{
    private static readonly WalletRecord[] wallets = [new() { Address = "0xWALLETADDRESS1111", Note = "主钱包" }, new() { Address = "0xWALLETADDRESS2222" }];

    [Fact]
    public void SettingsRoundTripThroughTheStore()
    {
        using var folder = new TempFolder();
        var store = new SettingsStore(new AppPaths(folder.Path));
        var settings = store.Load();
        settings.AutoStart = true;
        settings.ElectricityPrice = "0.55";
        settings.PowerLimits["GPU-1"] = 150;
        settings.ClockOffsets["GPU-1"] = new ClockOffset { Core = 100 };
        settings.Pool = "etc.2miners.com:1010";
        store.Save(settings);

        var loaded = store.Load();

        Assert.True(loaded.AutoStart);
        Assert.Equal("0.55", loaded.ElectricityPrice);
        Assert.Equal(150, loaded.PowerLimits["GPU-1"]);
        Assert.Equal(100, loaded.ClockOffsets["GPU-1"].Core);
        Assert.Equal("etc.2miners.com:1010", loaded.Pool);
    }

    [Fact]
    public void WalletSaveWithoutEncryptionIsRefusedUnlessPlaintextIsAllowed()
    {
        using var folder = new TempFolder();
        var store = new SettingsStore(new AppPaths(folder.Path));
        var settings = store.Load();

        var refused = Assert.Throws<InvalidOperationException>(() => store.SaveWallets(settings, wallets, wallets[1].Address));
        Assert.Contains("明文", refused.Message);
        Assert.False(File.Exists(store.WalletPath));

        settings.AllowPlaintextFallback = true;
        store.SaveWallets(settings, wallets, wallets[1].Address);
        store.Save(settings);
        var loaded = store.Load();

        Assert.Equal(wallets.Select(wallet => (wallet.Address, wallet.Note)), loaded.Wallets.Select(wallet => (wallet.Address, wallet.Note)));
        Assert.Equal(wallets[1].Address, loaded.CurrentWallet);
        Assert.DoesNotContain("WALLETADDRESS", File.ReadAllText(store.SettingsPath));
    }
}
