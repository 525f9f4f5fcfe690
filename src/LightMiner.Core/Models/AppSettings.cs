using System.Text.Json.Serialization;

namespace LightMiner.Core.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Per-GPU values are keyed by GpuSettingsKey, so they follow the card and not its slot.
    /// </summary>
    public Dictionary<string, double> PowerLimits { get; set; } = [];
    public Dictionary<string, int> FanSettings { get; set; } = [];
    public Dictionary<string, ClockOffset> ClockOffsets { get; set; } = [];
    public bool AutoStart { get; set; }
    public int AutoStartDelaySeconds { get; set; } = 10;
    public bool SystemStartup { get; set; }
    public bool HideHotkey { get; set; } = true;
    public bool ClockApplyOnStart { get; set; }
    public bool EnergyStats { get; set; }
    public bool AllowPlaintextFallback { get; set; }
    public string ElectricityPrice { get; set; } = "0";
    public string RenderMode { get; set; } = "hardware";
    public string Coin { get; set; } = string.Empty;
    public string Pool { get; set; } = string.Empty;
    public string KernelPackage { get; set; } = string.Empty;

    // The wallets live in their own protected file (SettingsStore.SaveWallets), never in the
    // settings file.
    [JsonIgnore]
    public List<WalletRecord> Wallets { get; set; } = [];
    [JsonIgnore]
    public string CurrentWallet { get; set; } = string.Empty;
}

public sealed class WalletRecord
{
    public string Address { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class ClockOffset
{
    public int Core { get; set; }
}
